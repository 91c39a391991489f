/*
 * Reply of System_GetSetting: an error or one setting with its key, name and value.
 */
namespace Assets.ValmeTec.Web.DataTypes
{
	public class GetSettingResponse
	{
		public class SettingResponseData {
			public string key { get; set; }
			public string name { get; set; }
			public string value { get; set; }
		}

		public string error { get; set; }
		public SettingResponseData data { get; set; }
	}
}
