/*
 * Reply of User_AvatarUpload: an error or the image_url, plus status and msg.
 */
namespace Assets.ValmeTec.Web.DataTypes
{
    public class AvatarResponse
    {
		public string error;
		public string image_url;
		public int status;
		public string msg;
    }
}
