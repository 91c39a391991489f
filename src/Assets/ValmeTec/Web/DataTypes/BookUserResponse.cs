/*
 * Reply of User_GetAllBooks and User_GetMyBooks: an error or a list of books, each with its pages,
 * completed page ids and apk fields. Newtonsoft leaves properties unset when the JSON omits them,
 * so pages, completed_pages or data itself can be null.
 */
using System.Collections.Generic;

namespace Assets.ValmeTec.Web.DataTypes
{
    public class BookUserResponse
    {
        public class BookUser
        {
            public int id { get; set; }
            public int progress { get; set; }
            public int book_id { get; set; }
            public string name { get; set; }
            public string cover_image_url { get; set; }
            public string description { get; set; }

            public List<PageUser> pages { get; set; }
            public List<int> completed_pages { get; set; }

            public string apk { get; set; }
            public string apk_id { get; set; }
            public int apk_version { get; set; }
        }

        public class PageUser
        {
            public int id { get; set; }
            public string name { get; set; }
            public string ar_image_key { get; set; }
        }

        public string error { get; set; }
        public List<BookUser> data { get; set; }
    }
}
