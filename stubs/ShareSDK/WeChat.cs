// Stand-in for the ShareSDK platform settings that DevInfoSet names; compiled into the app's assembly.
namespace cn.sharesdk.unity3d
{
    [System.Serializable]
    public class WeChat : DevInfo
    {
    }

    [System.Serializable]
    public class WeChatMoments : DevInfo
    {
    }
}
