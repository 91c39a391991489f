/*
 * Reply of Book_MyBooksAddPage: status, msg, and data holding either an error or the book_page_id.
 */
namespace Assets.ValmeTec.Web.DataTypes
{
	public class AddBookPageUserResponse
	{
		public int status { get; set; }
		public string msg { get; set; }
		public Data data { get; set; }

		public class Data {
			public string error { get; set; }
			public int book_page_id { get; set; }
		}
	}
}
