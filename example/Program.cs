/*
 * Runs the app from a console with no scene files: Main starts the AppServer in-process, points
 * Api at its URL, registers the scene builders and adds a Login component, then calls Player.Frame
 * about every 16 ms until Player.QuitRequested is set. A background thread pushes console lines
 * into a blocking queue. The loop takes at most one command per frame and hands it to Run. The
 * time Run returns delays the next command, so wait holds back input while frames keep running.
 * Click and Show look at the live objects and name them by the slash-joined transform path that
 * PathOf builds.
 */
using System;
using Object = UnityEngine.Object;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Assets.ValmeTec;
using Assets.ValmeTec.Web;
using easyar;
using UnityEngine;
using UnityEngine.UI;
using ValmeTec.Server;

namespace ValmeTec.Example
{
    /// <summary>
    /// The start: the server stand-in in-process, the Login scene's part, then frames and the
    /// player's typed commands until Application.Quit or quit.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // VALMETEC_DATA sets where persistent data goes; without it a player-data folder under
            // the current directory is used, as an absolute path.
            Application.persistentDataPath = Environment.GetEnvironmentVariable("VALMETEC_DATA") ?? System.IO.Path.GetFullPath("player-data");
            // Blocks until the server is listening, because its Url is read two lines below.
            var server = AppServer.StartAsync().GetAwaiter().GetResult();
            Player.Reset();
            Api.BaseUrl = server.Url;
            Scenes.Register();
            // Phone and Password are set right after the component is added and before any
            // Player.Frame call. A missing argument leaves them null, and Login then opens the
            // login scene.
            var login = new GameObject("Login").AddComponent<Login>();
            login.Phone = args.ElementAtOrDefault(0);
            login.Password = args.ElementAtOrDefault(1);

            var commands = new BlockingCollection<string>();
            // This is a background thread, so a pending ReadLine does not keep the process alive
            // once the loop ends.
            new Thread(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;)
                {
                    commands.Add(line);
                }

                // At end of input ReadLine gives null, and quit is queued so the loop still ends.
                commands.Add("quit");
            }) { IsBackground = true }.Start();

            var waitUntil = DateTime.Now;
            while (!Player.QuitRequested)
            {
                Player.Frame();
                // Commands queue up while waitUntil lies in the future, and frames keep running
                // meanwhile. For example, "wait 2.5" sets waitUntil 2.5 s ahead, so the next
                // command runs on the first frame after that.
                if (DateTime.Now >= waitUntil && commands.TryTake(out var command))
                {
                    Console.WriteLine("> " + command);
                    waitUntil = Run(command.Trim());
                }

                Thread.Sleep(16);
            }
        }

        /// <summary>
        /// Runs one command; the next waits until the time it returns.
        /// </summary>
        private static DateTime Run(string command)
        {
            // The argument is everything after the first word, trimmed. For example, "click
            // Canvas/Btn_Scan#2" gives "click" and "Canvas/Btn_Scan#2". An empty line gives an
            // empty first word and hits the empty case.
            var words = command.Split(' ');
            var argument = command.Substring(words[0].Length).Trim();
            try
            {
                switch (words[0])
                {
                    case "show":
                        Console.WriteLine("Scene: " + Player.LoadedScene);
                        foreach (var root in Player.SceneRoots())
                        {
                            Show(root.transform, "  ");
                        }

                        break;
                    case "click":
                        Click(argument);
                        break;
                    case "wait":
                        // A malformed number throws FormatException, which the catch reports; Run
                        // then returns the current time.
                        return DateTime.Now.AddSeconds(double.Parse(argument, CultureInfo.InvariantCulture));
                    case "aim":
                        // Too few words throw IndexOutOfRangeException. If the loaded scene has no
                        // tracker, FindObjectOfType gives null and the call throws
                        // NullReferenceException. The catch reports both.
                        if (!Object.FindObjectOfType<ImageTrackerFrameFilter>().Aim(words[1], float.Parse(words[2], CultureInfo.InvariantCulture)))
                        {
                            Console.WriteLine("No page " + words[1] + " is tracked");
                        }

                        break;
                    case "away":
                        Object.FindObjectOfType<ImageTrackerFrameFilter>().Away();
                        break;
                    case "quit":
                        Application.Quit();
                        break;
                    case "":
                        break;
                    default:
                        Console.WriteLine("Commands: show, click PATH[#N], wait SECONDS, aim PAGE DISTANCE, away, quit");
                        break;
                }
            }
            catch (Exception e) when (e is NullReferenceException || e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("Cannot " + command + " here: " + e.Message);
            }

            return DateTime.Now;
        }

        public static string PathOf(Transform t)
        {
            // For example, a text under Rect_Error under a root named Canvas gives
            // Canvas/Rect_Error/Txt_ErrorText.
            return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
        }

        /// <summary>
        /// Invokes the Nth (from 1) active Button whose path ends with the given one.
        /// </summary>
        public static void Click(string path)
        {
            var parts = path.Split('#');
            // N counts from 1, and without a # the first match is used.
            var index = parts.Length > 1 ? int.Parse(parts[1]) - 1 : 0;
            // Matching is a plain string suffix, so a path ending in XBtn_Scan also matches
            // Btn_Scan.
            var buttons = Object.FindObjectsOfType<Button>().Where(b => PathOf(b.transform).EndsWith(parts[0])).ToList();
            if (index >= buttons.Count)
            {
                Console.WriteLine("No button " + path);
                return;
            }

            buttons[index].onClick.Invoke();
        }

        /// <summary>
        /// Prints one line per object with a tag for each component it recognises, such as
        /// "Btn_Scan [Image Scan] [Button]". Then it recurses into children whose own active flag
        /// is set, so an inactive child hides its whole subtree.
        /// </summary>
        private static void Show(Transform t, string indent)
        {
            var line = indent + t.name;
            if (t.GetComponent<Text>() is Text text)
            {
                line += " [Text \"" + text.text + "\"]";
            }

            if (t.GetComponent<RawImage>() is RawImage raw)
            {
                // A Unity object tests false when it is missing or destroyed, so an unset texture
                // prints as empty.
                line += raw.texture ? " [RawImage " + raw.texture.width + "x" + raw.texture.height + "]" : " [RawImage empty]";
            }

            if (t.GetComponent<Image>()?.sprite is Sprite sprite)
            {
                line += " [Image " + sprite.name + "]";
            }

            if (t.GetComponent<Renderer>() is Renderer renderer)
            {
                line += " [" + renderer.GetType().Name + " " + (renderer.sharedMaterial ? renderer.sharedMaterial.name : "no material") + "]";
            }

            if (t.GetComponent<Button>())
            {
                line += " [Button]";
            }

            Console.WriteLine(line);
            foreach (Transform child in t)
            {
                if (child.gameObject.activeSelf)
                {
                    Show(child, indent + "  ");
                }
            }
        }

        /// <summary>
        /// Does what the Login scene would: a valid stored session, or a log in with the phone
        /// number and password, leads home.
        /// </summary>
        public class Login : MonoBehaviour
        {
            public string Phone;
            public string Password;

            private async void Start()
            {
                // The stored session comes first; the phone and password are used only when it is
                // invalid.
                if (await Api.ValidateSession(this))
                {
                    Scene.Home.Load();
                    return;
                }

                if (Phone == null || Password == null)
                {
                    Scene.Login.Load();
                    return;
                }

                var session = await Api.User_Login(this, Phone, Password);
                // A null reply and a reply without sessionKey both count as failure.
                if (session?.sessionKey == null)
                {
                    Debug.LogError("Log in failed: " + session?.error);
                    Scene.Login.Load();
                    return;
                }

                // The key is stored before Home loads so that later calls there can use it.
                MyPlayerPrefs.SessionKey.Set(session.sessionKey);
                Scene.Home.Load();
            }
        }
    }
}
