using System.Collections;
namespace cn.sharesdk.unity3d 
{
	/// <summary>
	/// 分享设置，包含微信相关平台的子设置。
	/// </summary>
	[System.Serializable]
    public class DevInfoSet
    {
		/// <summary>
		/// 获取或设置“微信好友”子设置。
		/// <para>
		/// Hides or shows the wechat sub setting.
		/// </para>
		/// </summary>
		public WeChat wechat;
		/// <summary>
		/// 获取或设置“微信朋友圈”子设置。
		/// <para>
		/// Hides or shows the wechatMoments sub setting.
		/// </para>
		/// </summary>
		public WeChatMoments wechatMoments;
		/// <summary>
		/// 获取或设置“微信收藏”子设置。
		/// <para>
		/// Hides or shows the wechatFavorites sub setting.
		/// </para>
		/// </summary>
		public WeChatFavorites wechatFavorites;
	}

	/// <summary>
	/// Dev信息类，包含启用状态。
	/// <para>
	/// A class representing infomation of dev.
	/// </para>
	/// </summary>
	[System.Serializable]
	public class DevInfo
	{
		/// <summary>
		/// 获取或设置是否启用该平台。
		/// <para>
		/// Gets or sets the value that indicate the platform is enabled.
		/// </para>
		/// </summary>
		public bool Enable = true;
	}
	
	/// <summary>
	/// 微信收藏类，包含AppId和AppSecret。
	/// <para>
	/// WeChatFavorites class for storing AppId and AppSecret.
	/// </para>
	/// </summary>
	// ReSharper disable once InconsistentNaming
	[System.Serializable]
	public class WeChatFavorites: DevInfo
	{		
        /// <summary>
        /// 平台类型常数。
        /// <para>
        /// Constant about platform.
        /// </para>
        /// </summary>
        public const int type = 37;
        
		/// <summary>
		/// 获取或设置排序编号。
		/// <para>
		/// Gets or sets the sort id.
		/// </para>
		/// </summary>
		public string SortId="7";
		
		/// <summary>
		/// 获取或设置对应微信平台AppId。
		/// <para>
		/// Gets or sets the wechat AppId.
		/// </para>
		/// </summary>
		public string AppId="YOUR_WECHAT_APP_ID";
        
		/// <summary>
		/// 获取或设置对应微信平台AppSecret。
		/// <para>
		/// Gets or sets the wechat AppSecret.
		/// </para>
		/// </summary>
		public string AppSecret="YOUR_WECHAT_APP_SECRET";
	}

    /// <summary>
    /// Serializable so Unity can store it in a serialized object and show it in the Inspector.
    /// </summary>
    [System.Serializable]
    public class RestoreSceneConfigure
    {
        /// <summary>
        /// Defaults to false, unlike DevInfo.Enable, so scene restoring stays off unless turned on.
        /// </summary>
        public bool Enable;
    }

    /// <summary>
    /// Scene to return to after sharing: its path plus extra values to hand back. It is not marked
    /// Serializable, so Unity does not save it.
    /// </summary>
    public class RestoreSceneInfo
    {
        public string path;

        /// <summary>
        /// Held by reference, so later changes to the passed Hashtable show here.
        /// </summary>
        public Hashtable customParams;

        public RestoreSceneInfo(string scenePath, Hashtable sceneCustomParams)
        {
            try
            {
                path = scenePath;
                customParams = sceneCustomParams;
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("{0} Exception caught.", e);
            }
        }
    }

    /// <summary>
    /// The base method does nothing, so a subclass must override setRestoreSceneListener for any
    /// listener to be set.
    /// </summary>
    public abstract class ShareSDKRestoreSceneImpl
    {
        public virtual void setRestoreSceneListener()
        {
        }
    }
}
