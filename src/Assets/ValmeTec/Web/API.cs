/*
 * Wraps the app's HTTP backend in static async calls that each return a parsed reply object, or
 * null on failure. Most calls build a Request<T> from BaseUrl and a route, then await its Send.
 * Uploads, the SMS check and downloads drive UnityWebRequest directly, and most of them apply the
 * same reply checks. Calls that need a login first read the stored session key from MyPlayerPrefs
 * and return null without any network traffic when no key is stored. Each call that takes a
 * MonoBehaviour waits through a coroutine on it, so that component must stay active until the task
 * finishes.
 */
using UnityEngine;
using System.Threading.Tasks;
using System.Net;
using UnityEngine.Networking;
using Newtonsoft.Json;
using Assets.ValmeTec.Web.DataTypes;
using System.Collections.Generic;

namespace Assets.ValmeTec.Web
{
    public static class Api
    {
        public const string PublicUrl = "https://android.appservice.example";

        /// <summary>
        /// Read at the time of each call, so changing it redirects every later request, including
        /// the ones Request&lt;T&gt; builds from the value passed in.
        /// </summary>
        public static string BaseUrl = PublicUrl;

        /// <summary>
        /// Shape of the validateSession reply; only the valid flag is read.
        /// </summary>
        private class ValidateResponse
        {
            public bool valid { get; set; }
        }

        /// <summary>
        /// Resolves BaseUrl's host by DNS, pings the first address and polls every 250 ms. A failed
        /// lookup, or an empty address list that makes ips[0] throw, lands in the catch and gives
        /// false.
        /// </summary>
        public static async Task<bool> CheckOnline()
        {
            try
            {
                IPAddress[] ips = await Dns.GetHostAddressesAsync(new System.Uri(BaseUrl).Host);
                Ping ping = new Ping(ips[0].ToString());
                var counter = 0;

                while (!ping.isDone)
                {
                    await Task.Delay(250);
                    counter++;
                    // The check runs after the increment, so it trips on the 21st poll: 21 × 250
                    // ms ≈ 5.25 s before the call reports offline.
                    if (counter > 20)
                    {
                        ping.DestroyPing();
                        Debug.Log("Offline");
                        return false;
                    }
                }

                // Unity reports a negative time when the ping got no reply, so only a non-negative
                // time counts as online.
                var online = ping.time >= 0;
                // The ping is destroyed on both the timeout path and the finished path.
                ping.DestroyPing();
                Debug.Log(online ? "Online" : "Offline");
                return online;
            }
            catch (System.Exception)
            {
                return false;
            }
        } 

        public static async Task<SessionResponse> User_Register(MonoBehaviour context, string phonenumber, string password, string smscode)
        {
            // Routes passed to Request<T> carry no leading slash because Send inserts one between
            // the base and the route.
            var req = new Request<SessionResponse>(context, BaseUrl, "api/app/user/register");

            req.PostData.Add("username", phonenumber);
            req.PostData.Add("password", password);
            req.PostData.Add("smsCode", smscode);

            return await req.Send();
        }

        public static async Task<SessionResponse> User_Login(MonoBehaviour context, string phoneNumber, string password)
        {
            var req = new Request<SessionResponse>(context, BaseUrl, "api/app/user/login");

            req.PostData.Add("username", phoneNumber);
            req.PostData.Add("password", password);

            return await req.Send();
        }

        public static async Task<SessionResponse> User_UpdatePassword(MonoBehaviour context, string sessionKey, string password)
        {
            // The session key travels in the sessionkey header set by Request<T>, while the new
            // password goes in the JSON body.
            var req = new Request<SessionResponse>(context, BaseUrl, "api/app/user/updatePassword") { SessionKey = sessionKey };

            req.PostData.Add("password", password);
            
            return await req.Send();
        }

        public static async Task<SessionResponse> User_SessionFromSmsCode(MonoBehaviour context, string phonenumber, string smscode)
        {
            var req = new Request<SessionResponse>(context, BaseUrl, "api/app/user/sessionFromSmsCode");

            req.PostData.Add("phonenumber", phonenumber);
            req.PostData.Add("smsCode", smscode);

            return await req.Send();
        }

        /// <summary>
        /// Sends a GET with the phone number escaped into the query, since it may hold characters
        /// such as '+'. Empty or '&lt;'-prefixed text is logged and gives null, the literal text
        /// Error gives null, and anything else is parsed as JSON.
        /// </summary>
        public static async Task<NodeJsSmsResponse> Nodejs_VerifySms(MonoBehaviour context, string phonenumber)
        {
            using UnityWebRequest req = new UnityWebRequest();
            // The route has its own leading slash here because BaseUrl is concatenated directly
            // rather than through Request<T>.
            req.url = BaseUrl + "/api/verifySms?phoneNumber=" + System.Uri.EscapeDataString(phonenumber);
            req.downloadHandler = new DownloadHandlerBuffer();

            await req.SendWebRequest().Task(context);

            var txt = req.downloadHandler.text;
            if (string.IsNullOrEmpty(txt) || txt.StartsWith("<"))
            {
                UnityEngine.Debug.LogError(txt);
                return null;
            }
            if (txt == "Error")
                return null;

            return JsonConvert.DeserializeObject<NodeJsSmsResponse>(txt);
        }

        public static async Task<bool> ValidateSession(MonoBehaviour context)
        {
            // Without a stored key there is nothing to check, so false comes back without a
            // request.
            if (MyPlayerPrefs.SessionKey.HasKey() == false)
                return false;

            string key = MyPlayerPrefs.SessionKey.Get();
            // The key goes in the query string rather than the sessionkey header, and no body is
            // added, so this is a GET.
            var req = new Request<ValidateResponse>(context, BaseUrl, "api/app/user/validateSession?sessionKey=" + key);
            var resp = await req.Send();
            // A null reply (network failure, markup or Error text) gives false but keeps the
            // stored key, so a later call can retry.
            if (resp == null)
                return false;

            // Only an explicit invalid answer deletes the stored key, which makes every
            // session-guarded call in this class return null at once until a key is stored again.
            if (resp.valid == false)
            {
                MyPlayerPrefs.SessionKey.Delete();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Session-guarded calls share one pattern: log and return null when no key is stored,
        /// otherwise send the key as the sessionkey header.
        /// </summary>
        public static async Task<UserInfoData> User_GetInfo(MonoBehaviour context)
        {
            if (MyPlayerPrefs.SessionKey.HasKey() == false)
            {
                UnityEngine.Debug.LogError("Session is null");
                return null;
            }

            var req = new Request<UserInfoData>(context, BaseUrl, "app/user/info");
            req.SessionKey = MyPlayerPrefs.SessionKey.Get();
            return await req.Send();
        }

        public static async Task<VoidResponse> User_SaveInfo(MonoBehaviour context, UserInfoData userInfo)
        {
            if (MyPlayerPrefs.SessionKey.HasKey() == false)
            {
                UnityEngine.Debug.LogError("Session is null");
                return null;
            }

            var req = new Request<VoidResponse>(context, BaseUrl, "app/user/info/save");
            req.SessionKey = MyPlayerPrefs.SessionKey.Get();
            req.PostData.Add("area", userInfo.area);
            req.PostData.Add("name", userInfo.name);
            req.PostData.Add("avatar", userInfo.avatar);
            req.PostData.Add("birthday", userInfo.birthday);
            // The enum is sent as its number in text, so Female becomes "2".
            req.PostData.Add("gender", ((int)userInfo.gender).ToString());
            return await req.Send();
        }

        /// <summary>
        /// Posts the texture as a multipart JPEG under avatar_img. Request&lt;T&gt; only builds
        /// JSON bodies, so this call sets up UnityWebRequest and the session header itself.
        /// </summary>
        public static async Task<AvatarResponse> User_AvatarUpload(MonoBehaviour context, Texture2D bitmap)
        {
            if (MyPlayerPrefs.SessionKey.HasKey() == false)
            {
                Debug.LogError("Session is null");
                return null;
            }

            // Random.Range with int bounds excludes the upper bound, so the file name runs from
            // 1000.jpg to 9998.jpg.
            var forms = new List<IMultipartFormSection>
            {
                new MultipartFormFileSection("avatar_img", bitmap.EncodeToJPG(), UnityEngine.Random.Range(1000, 9999) + ".jpg", "image/jpeg")
            };

            using var req = UnityWebRequest.Post(BaseUrl + "/app/user/avatar", forms);
            req.SetRequestHeader("sessionkey", MyPlayerPrefs.SessionKey.Get());
            req.downloadHandler = new DownloadHandlerBuffer();
            await req.SendWebRequest().Task(context);
            var txt = req.downloadHandler.text;
            if (string.IsNullOrEmpty(txt) || txt.StartsWith("<"))
            {
                Debug.LogError(txt);
                return null;
            }
            
            // Same checks as Request<T>.Send, except that the Error case also logs.
            if (txt == "Error")
            {
                Debug.LogError("Request Error");
                return null;
            }
            return JsonConvert.DeserializeObject<AvatarResponse>(txt);
        }

        public static async Task<UserScreenshotsResponse> User_GetMyScreenshots(MonoBehaviour context)
        {
            if (MyPlayerPrefs.SessionKey.HasKey() == false)
            {
                UnityEngine.Debug.LogError("Session is null");
                return null;
            }

            var req = new Request<UserScreenshotsResponse>(context, BaseUrl, "app/user/screenshot");
            req.SessionKey = MyPlayerPrefs.SessionKey.Get();
            return await req.Send();
        }

        public static async Task<BookUserResponse> User_GetAllBooks(MonoBehaviour context)
        {
            if (MyPlayerPrefs.SessionKey.HasKey() == false)
            {
                UnityEngine.Debug.LogError("Session is null");
                return null;
            }

            var req = new Request<BookUserResponse>(context, BaseUrl, "app/user/all_books");
            req.SessionKey = MyPlayerPrefs.SessionKey.Get();
            return await req.Send();
        }

        public static async Task<BookUserResponse> User_GetMyBooks(MonoBehaviour context)
        {
            if (MyPlayerPrefs.SessionKey.HasKey() == false)
            {
                UnityEngine.Debug.LogError("Session is null");
                return null;
            }

            var req = new Request<BookUserResponse>(context, BaseUrl, "app/user/books");
            req.SessionKey = MyPlayerPrefs.SessionKey.Get();
            return await req.Send();
        }

        public static async Task<AddBookPageUserResponse> Book_MyBooksAddPage(MonoBehaviour context, string ar_image_key)
        {
            if (MyPlayerPrefs.SessionKey.HasKey() == false)
            {
                UnityEngine.Debug.LogError("Session is null");
                return null;
            }

            var req = new Request<AddBookPageUserResponse>(context, BaseUrl, "app/book/book_page_user");
            req.SessionKey = MyPlayerPrefs.SessionKey.Get();
            // Sends only the text before the first dot: page12.jpg becomes page12, a key without a
            // dot goes whole, and a.b.jpg becomes a.
            req.PostData["filename"] = ar_image_key.Split('.')[0];
            return await req.Send();
        }

        public static async Task<VoidResponse> Screenshot_Upload(MonoBehaviour context, int bookPageId, Texture2D bitmap)
        {
            if (MyPlayerPrefs.SessionKey.HasKey() == false)
            {
                UnityEngine.Debug.LogError("Session is null");
                return null;
            }

            // book_page_id goes as a plain form field next to the JPEG, both in one multipart
            // body.
            var forms = new List<IMultipartFormSection>
            {
                new MultipartFormDataSection("book_page_id", bookPageId.ToString()),
                new MultipartFormFileSection("screenshot_img", bitmap.EncodeToJPG(), UnityEngine.Random.Range(1000, 9999) + ".jpg", "image/jpeg")
            };

            using var req = UnityWebRequest.Post(BaseUrl + "/app/book/screenshot", forms);
            req.SetRequestHeader("sessionkey", MyPlayerPrefs.SessionKey.Get());
            req.downloadHandler = new DownloadHandlerBuffer();
            await req.SendWebRequest().Task(context);
            var txt = req.downloadHandler.text;
            if (string.IsNullOrEmpty(txt) || txt.StartsWith("<"))
            {
                Debug.LogError(txt);
                return null;
            }
            
            if (txt == "Error")
            {
                Debug.LogError("Request Error");
                return null;
            }
            return JsonConvert.DeserializeObject<VoidResponse>(txt);
        }

        /// <summary>
        /// Skips the text checks used elsewhere: a non-null req.error logs a warning with the URL
        /// and gives null, otherwise the decoded texture is returned.
        /// </summary>
        public static async Task<Texture2D> DownloadImage(MonoBehaviour context, string imageUrl)
        {
            using UnityWebRequest req = new UnityWebRequest();
            req.url = imageUrl;
            var handler = new DownloadHandlerTexture();
            req.downloadHandler = handler;
            await req.SendWebRequest().Task(context);
            
            if (req.error != null )
            {
                UnityEngine.Debug.LogWarning(req.error + ": " + imageUrl);
                return null;
            }

            return handler.texture;
        }

        /// <summary>
        /// Bundles what the caller needs to follow a download that is still running: the buffer
        /// being filled, the request itself and the task that completes with it.
        /// </summary>
        public class AssetBundleDownload
        {
            public DownloadHandlerBuffer DownloadHandlerBuffer;
            public UnityWebRequest UnityWebRequest;
            public Task Task;
        }
        /// <summary>
        /// Starts the download and returns at once without awaiting. The request is not in a using
        /// block, so disposing it is left to whoever holds the returned object.
        /// </summary>
        public static AssetBundleDownload DownloadAssetBundle(MonoBehaviour context, string url)
        {
            var handler = new DownloadHandlerBuffer();
            
            var req = new UnityWebRequest(){
                url = url,
                method = UnityWebRequest.kHttpVerbGET,
                downloadHandler = handler,
            };

            var t = req.SendWebRequest().Task(context);
            // The continuation only logs failures. TaskScheduler.FromCurrentSynchronizationContext
            // throws when the calling thread has no synchronization context, so this must be
            // called from a thread that has one, such as Unity's main thread.
            t.ContinueWith(p =>{
            	if (req.error != null )
            	{
	                UnityEngine.Debug.LogError(req.error + ": " + url);
	            }
            	return;
            }, TaskScheduler.FromCurrentSynchronizationContext());
			
            return new AssetBundleDownload
            {
                DownloadHandlerBuffer = handler,
                UnityWebRequest = req,
                Task = t
            };
        }

        public static async Task<VoidResponse> Screenshot_Destroy(MonoBehaviour context, int id)
        {
            if (MyPlayerPrefs.SessionKey.HasKey() == false)
            {
                UnityEngine.Debug.LogError("Session is null");
                return null;
            }

            // With no PostData, Request<T> leaves the method at GET, and the id rides in the
            // query.
            var req = new Request<VoidResponse>(context, BaseUrl, "app/screenshot/destroy?id=" + id);
            req.SessionKey = MyPlayerPrefs.SessionKey.Get();
            return await req.Send();
        }

        /// <summary>
        /// The four setting wrappers differ only in the key string they pass to System_GetSetting.
        /// </summary>
        public static async Task<GetSettingResponse> System_GetSetting_ServiceAgreement(MonoBehaviour context)
        {
            return await System_GetSetting(context, "service-agreement");
        }

        public static async Task<GetSettingResponse> System_GetSetting_PrivacyPolicy(MonoBehaviour context)
        {
            return await System_GetSetting(context, "privacy-policies");
        }

        public static async Task<GetSettingResponse> System_GetSetting_CustomerQr(MonoBehaviour context)
        {
            return await System_GetSetting(context, "customer-qr");
        }

        public static async Task<GetSettingResponse> System_GetSetting_AboutUs(MonoBehaviour context)
        {
            return await System_GetSetting(context, "about-us");
        }

        /// <summary>
        /// No session key is sent; the reply's data holds the setting's key, name and value.
        /// </summary>
        private static async Task<GetSettingResponse> System_GetSetting(MonoBehaviour context, string key)
        {
            var req = new Request<GetSettingResponse>(context, BaseUrl, "app/setting/getSettings?key=" + key);
            return await req.Send();
        }
    }
}
