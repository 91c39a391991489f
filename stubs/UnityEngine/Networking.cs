// Stand-in for UnityEngine.Networking and UnityEngine.Ping, over HttpClient and System.Net.NetworkInformation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        private static readonly HttpClient Client = new HttpClient();
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private List<IMultipartFormSection> _form;
        private long _read, _length;

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public float downloadProgress => isDone ? 1 : _length > 0 ? (float)_read / _length : 0;

        public void SetRequestHeader(string name, string value)
        {
            _headers[name] = value;
        }

        /// <summary>
        /// Nothing is held outside the managed heap here, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// A POST of multipart/form-data.
        /// </summary>
        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            return new UnityWebRequest { url = uri, method = kHttpVerbPOST, _form = multipartFormSections, downloadHandler = new DownloadHandlerBuffer() };
        }

        /// <summary>
        /// Done, with completed raised on the main thread, once the whole response is in; error is
        /// set when the connection fails or the status is 400 or more.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                var body = new MemoryStream();
                try
                {
                    using (var response = await Client.SendAsync(BuildMessage(), HttpCompletionOption.ResponseHeadersRead))
                    {
                        _length = response.Content.Headers.ContentLength ?? 0;
                        var stream = await response.Content.ReadAsStreamAsync();
                        var buffer = new byte[16384];
                        for (int n; (n = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0; _read += n)
                        {
                            body.Write(buffer, 0, n);
                        }

                        if ((int)response.StatusCode >= 400)
                        {
                            error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                        }
                    }
                }
                catch (Exception e) when (e is HttpRequestException || e is IOException || e is InvalidOperationException || e is UriFormatException)
                {
                    // Every transport failure gets this one message, whereas Unity's error names
                    // the specific cause, such as a host that cannot be resolved.
                    error = "No connection to " + url;
                }

                Player.Post(() =>
                {
                    downloadHandler?.Receive(body.ToArray());
                    isDone = true;
                    operation.Complete();
                });
            });
            return operation;
        }

        private HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (_form != null)
            {
                var form = new MultipartFormDataContent();
                foreach (var section in _form)
                {
                    var content = new ByteArrayContent(section.sectionData);
                    if (section.contentType != null)
                    {
                        content.Headers.ContentType = MediaTypeHeaderValue.Parse(section.contentType);
                    }

                    if (section.fileName == null)
                    {
                        form.Add(content, section.sectionName);
                    }
                    else
                    {
                        form.Add(content, section.sectionName, section.fileName);
                    }
                }

                message.Content = form;
            }
            else if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
            }

            foreach (var header in _headers)
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    if (message.Content != null)
                    {
                        message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                    }
                }
                else
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            return message;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);

        internal virtual void Receive(byte[] bytes)
        {
            data = bytes;
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>
        /// Decoded from PNG or JPEG; null when the bytes are no picture.
        /// </summary>
        public Texture2D texture { get; private set; }

        internal override void Receive(byte[] bytes)
        {
            base.Receive(bytes);
            texture = Texture2D.Decode(bytes);
        }
    }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data)
        {
            sectionName = name;
            sectionData = System.Text.Encoding.UTF8.GetBytes(data);
        }

        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType => null;
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            sectionName = name;
            sectionData = data;
            this.fileName = fileName;
            this.contentType = contentType;
        }

        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }
}

namespace UnityEngine
{
    public sealed class Ping
    {
        private readonly Task<System.Net.NetworkInformation.PingReply> _reply;

        public Ping(string address)
        {
            // System.Net's Ping also resolves host names here, whereas Unity's Ping expects a
            // numeric IP address.
            _reply = new System.Net.NetworkInformation.Ping().SendPingAsync(address, 5000);
        }

        /// <summary>
        /// Done once the ping has ended, whether a reply came back or not.
        /// </summary>
        public bool isDone => _reply.IsCompleted;

        /// <summary>
        /// The round trip in milliseconds, or -1 when no reply came back.
        /// </summary>
        public int time => _reply.IsCompletedSuccessfully && _reply.Result.Status == System.Net.NetworkInformation.IPStatus.Success ? (int)_reply.Result.RoundtripTime : -1;

        /// <summary>
        /// DestroyPing does nothing here: a ping in flight still runs to its end, whereas Unity's
        /// DestroyPing releases the ping.
        /// </summary>
        public void DestroyPing()
        {
        }
    }
}
