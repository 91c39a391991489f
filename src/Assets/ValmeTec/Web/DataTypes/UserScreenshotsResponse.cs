/*
 * Reply of User_GetMyScreenshots: screenshots grouped by book, each with its id, page id and image
 * URL. Properties the JSON omits keep their defaults, so isHidden is false whenever it is absent,
 * and the lists can be null.
 */
using System.Collections.Generic;

namespace Assets.ValmeTec.Web.DataTypes
{
    public class UserScreenshotsResponse
    {
        public class Screenshots_Book
        {
            public int book_id { get; set; }
            public string title { get; set; }

            public List<Screenshots_Screenshot> screenshot { get; set; }
        }

        public class Screenshots_Screenshot
        {
            public int id { get; set; }
            public string screenshot_no { get; set; }
            public int user_id { get; set; }
            public int book_page_id { get; set; }
            public string image_url { get; set; }

            public bool isHidden { get; set; }

            public string created_at { get; set; }
            public string updated_at { get; set; }
        }

        public string error { get; set; }
        public List<Screenshots_Book> data { get; set; }
    }
}
