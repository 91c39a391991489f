/*
 * Reply of the login, register and session calls: an error or a sessionKey.
 */
namespace Assets.ValmeTec.Web.DataTypes
{
    public class SessionResponse
    {
        public string error { get; set; }
        public string sessionKey { get; set; }
    }
}
