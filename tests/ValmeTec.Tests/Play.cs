using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Assets.ValmeTec;
using Assets.ValmeTec.Web;
using UnityEngine;
using UnityEngine.UI;
using ValmeTec.Example;
using ValmeTec.Server;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValmeTec.Tests
{
    /// <summary>
    /// A fresh player on the stand-in's frames, with the start's scene builders and, where asked,
    /// the server stand-in in-process and the seeded reader signed in.
    /// </summary>
    public static class Play
    {
        public const string Phone = "13800000001";
        public const string Password = "colour123";
        private static AppServer _server;

        public static void Start(bool server = true, bool signedIn = true)
        {
            if (_server != null)
            {
                Task.Run(_server.StopAsync).Wait();
                _server = null;
            }

            if (server)
            {
                _server = Task.Run(AppServer.StartAsync).Result;
                Api.BaseUrl = _server.Url;
            }

            Player.Reset();
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "valmetec-" + Guid.NewGuid().ToString("N"));
            AssetBundleStorage._bundleCache.Clear();
            Scenes.Register();
            if (server && signedIn)
            {
                MyPlayerPrefs.SessionKey.Set(Await(Api.User_Login(Context(), Phone, Password)).sessionKey);
            }
        }

        /// <summary>
        /// A new launch on the same phone: the objects go, the stored files and prefs stay.
        /// </summary>
        public static void Relaunch()
        {
            Player.Reset();
            Application.persistentDataPath = Application.persistentDataPath;
            AssetBundleStorage._bundleCache.Clear();
            Scenes.Register();
        }

        public static MonoBehaviour Context()
        {
            return new GameObject("Test").AddComponent<Probe>();
        }

        public static T Await<T>(Task<T> task)
        {
            Until(() => task.IsCompleted);
            return task.Result;
        }

        public static void Await(Task task)
        {
            Until(() => task.IsCompleted);
            task.Wait();
        }

        public static void Until(Func<bool> condition, float seconds = 15)
        {
            Assert.True(Player.RunUntil(condition, seconds), "timed out");
        }

        public static T Load<T>(Scene scene) where T : Component
        {
            scene.Load();
            Player.Frame();
            Player.Frame();
            return Object.FindObjectOfType<T>();
        }

        public static void Click(string path)
        {
            Assert.Contains(Object.FindObjectsOfType<Button>(), b => Program.PathOf(b.transform).EndsWith(path));
            Program.Click(path);
        }

        /// <summary>
        /// What clicking the button prints by the end of that frame, as the phone stand-in's share
        /// sheet and toasts.
        /// </summary>
        public static string ClickPrinting(string path)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Click(path);
                Player.Frame();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        /// <summary>
        /// Clicks the active button whose label reads this text.
        /// </summary>
        public static void ClickLabel(string text)
        {
            Object.FindObjectsOfType<Button>().First(b => b.GetComponentInChildren<Text>()?.text == text).onClick.Invoke();
        }

        public class Probe : MonoBehaviour
        {
        }
    }
}
