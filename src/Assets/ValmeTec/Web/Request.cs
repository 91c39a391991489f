/*
 * Sends one HTTP call to the base URL plus the route and parses the reply text into T with
 * Newtonsoft.Json. Callers fill PostData and SessionKey before calling Send. A non-empty PostData
 * turns the call into a JSON POST; otherwise it stays a GET with no body. Empty text, text
 * starting with '<' and the literal Error all yield null instead of a parse attempt.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace Assets.ValmeTec.Web
{
    public class Request<T> where T : class
    {
        public Dictionary<string, string> PostData { get; set; } = new Dictionary<string, string>();

        public Request(MonoBehaviour context, string baseUrl, string url)
        {
            Context = context;
            BaseUrl = baseUrl;
            Url = url;
        }

        private MonoBehaviour Context { get; }
        private string BaseUrl { get; }
        private string Url { get; }

        public string SessionKey { get; set; }

        public T ResponseData { get; private set; }

        public async Task<T> Send()
        {
            using UnityWebRequest req = new UnityWebRequest();
            req.url = BaseUrl + "/" + Url;
            req.downloadHandler = new DownloadHandlerBuffer();
            if (SessionKey != null)
                req.SetRequestHeader("sessionkey", SessionKey);

            if (PostData.Count > 0)
            {
                StringBuilder b = new StringBuilder();
                b.Append("{");
                foreach (var item in PostData)
                {
                    // Keys are inserted as written, while JsonConvert.ToString quotes and escapes
                    // each value, so one entry gives {"username":"5551234"}.
                    b.Append("\"").Append(item.Key)
                        .Append("\":").Append(JsonConvert.ToString(item.Value))
                        .Append(",");
                }
                // Drops the trailing comma; Count > 0 guarantees there is one.
                b.Length -= 1;
                b.Append("}");
                
                req.SetRequestHeader("Content-Type", "application/json");
                req.method = UnityWebRequest.kHttpVerbPOST;
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(b.ToString()));
            }

            await req.SendWebRequest().Task(Context);
            var txt = req.downloadHandler.text;
            if (string.IsNullOrEmpty(txt) || txt.StartsWith("<"))
            {
                Debug.LogError(txt);
                // default(T) is null here because T is constrained to a class.
                return default(T);
            }
            if (txt == "Error")
                return default(T);

            return JsonConvert.DeserializeObject<T>(txt);
        }
    }
}
