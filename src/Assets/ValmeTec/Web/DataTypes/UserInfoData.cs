/*
 * User profile read by User_GetInfo and partly sent back by User_SaveInfo, which sends only area,
 * name, avatar, birthday and gender. The Gender values are fixed numbers because User_SaveInfo
 * sends the cast integer, and dates stay strings.
 */
namespace Assets.ValmeTec.Web.DataTypes
{
    public class UserInfoData
    {
        public enum Gender
        {
            Undefined = 0,
            Male = 1,
            Female = 2
        }

        public string error { get; set; }
        public int id { get; set; }
        public int status { get; set; }
        public string name { get; set; }
        public string nickname { get; set; }
        public string username { get; set; }
        public string avatar { get; set; }
        public string phone { get; set; }
        public Gender gender { get; set; }
        public string area { get; set; }
        public string birthday { get; set; }
        public string baby_name { get; set; }
        public string baby_birthday { get; set; }
        public Gender baby_gender { get; set; }

        public string created_at { get; set; }
        public string updated_at { get; set; }
    }
}
