// Stand-in for the Unity player's loop: frames, scenes, coroutines, the main thread's
// SynchronizationContext, and the static engine services (Time, Application, Screen, Debug, PlayerPrefs).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// The host's side of the stand-in: it registers scene builders and drives the frames.
    /// </summary>
    public static class Player
    {
        internal static List<GameObject> Objects = new List<GameObject>();
        private static readonly Dictionary<string, Action> _builders = new Dictionary<string, Action>();
        private static MainThreadContext _context = new MainThreadContext();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static List<Object> _toDestroy = new List<Object>();
        private static List<Routine> _routines = new List<Routine>();
        private static List<(MonoBehaviour target, string method, float time)> _invokes = new List<(MonoBehaviour, string, float)>();
        private static string _pendingScene;

        public static string LoadedScene { get; private set; }
        public static bool QuitRequested { get; set; }

        /// <summary>
        /// True while the frame is drawn: only then is the screen's buffer there to read.
        /// </summary>
        internal static bool Drawing;

        internal static byte[] ScreenPixels = new byte[0];

        /// <summary>
        /// A new launch: clears every object, scene and loaded bundle, drops the main-thread work
        /// of the last launch and makes the calling thread the main thread.
        /// </summary>
        public static void Reset()
        {
            _context = new MainThreadContext();
            AssetBundle.LoadedPaths.Clear();
            Objects = new List<GameObject>();
            _toDestroy = new List<Object>();
            _routines = new List<Routine>();
            _invokes = new List<(MonoBehaviour, string, float)>();
            _builders.Clear();
            _pendingScene = LoadedScene = null;
            QuitRequested = false;
            SynchronizationContext.SetSynchronizationContext(_context);
        }

        public static void RegisterScene(string name, Action builder)
        {
            _builders[name] = builder;
        }

        /// <summary>
        /// A GameObject that is an asset, as a prefab is: nothing runs on it until it is instantiated.
        /// </summary>
        public static GameObject Asset(string name)
        {
            return new GameObject(name) { _asset = true };
        }

        internal static IEnumerable<GameObject> SceneObjects()
        {
            return Objects.Where(g => g && g.activeInHierarchy && !g.IsAsset).ToList();
        }

        /// <summary>
        /// The active objects of the loaded scene, as trees.
        /// </summary>
        public static IEnumerable<GameObject> SceneRoots()
        {
            return SceneObjects().Where(g => g.transform.parent == null);
        }

        public static void Frame()
        {
            // Time.time here is real seconds from a stopwatch that Reset does not restart, with no
            // time scale. Unity counts scaled time from the start of the game.
            Time.time = (float)_clock.Elapsed.TotalSeconds;
            _context.Drain();

            var behaviours = SceneObjects().SelectMany(g => g._components).OfType<MonoBehaviour>().ToList();
            foreach (var b in behaviours.Where(b => !b.Started))
            {
                if (b && b.gameObject.activeInHierarchy)
                {
                    b.Started = true;
                    Call(b, "Start");
                }
            }

            // Frame sends only Start, Update and OnGUI. Unity also sends LateUpdate each frame and
            // FixedUpdate on its physics steps.
            Each(behaviours, "Update");

            foreach (var routine in _routines.ToList())
            {
                if (!routine.Owner)
                {
                    // A coroutine stops here only when its owner is destroyed. Unity also stops it
                    // when the owner's GameObject is deactivated.
                    _routines.Remove(routine);
                }
                else if (routine.Body.Current is AsyncOperation op ? op.isDone : !(routine.Body.Current is WaitForEndOfFrame))
                {
                    Step(routine);
                }
            }

            foreach (var invoke in _invokes.Where(i => i.time <= Time.time).ToList())
            {
                _invokes.Remove(invoke);
                if (invoke.target)
                {
                    Call(invoke.target, invoke.method);
                }
            }

            // OnGUI is called once per frame here. Unity may call it several times a frame, once
            // for each GUI event.
            Each(behaviours, "OnGUI");
            EndOfFrame();
        }

        /// <summary>
        /// Runs frames, about 60 a second, until the condition holds or the time is up.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, float seconds = 10)
        {
            var end = _clock.Elapsed.TotalSeconds + seconds;
            while (!condition())
            {
                if (_clock.Elapsed.TotalSeconds > end)
                {
                    return false;
                }

                Frame();
                Thread.Sleep(16);
            }

            return true;
        }

        public static void RunFor(float seconds)
        {
            RunUntil(() => false, seconds);
        }

        private static void Each(List<MonoBehaviour> behaviours, string method)
        {
            foreach (var b in behaviours)
            {
                if (b && b.Started && b.gameObject.activeInHierarchy)
                {
                    Call(b, method);
                }
            }
        }

        private static void EndOfFrame()
        {
            Drawing = true;
            foreach (var routine in _routines.Where(r => r.Owner && r.Body.Current is WaitForEndOfFrame).ToList())
            {
                Step(routine);
            }

            Drawing = false;
            var destroying = _toDestroy;
            _toDestroy = new List<Object>();
            foreach (var obj in destroying)
            {
                DestroyNow(obj);
            }

            if (_pendingScene != null)
            {
                var name = _pendingScene;
                _pendingScene = null;
                // Every non-asset root object is destroyed here, with no exception for objects
                // that Unity would keep across a scene load.
                foreach (var g in Objects.Where(g => g && !g.IsAsset && g.transform.parent == null).ToList())
                {
                    DestroyNow(g);
                }

                LoadedScene = name;
                if (_builders.TryGetValue(name, out var builder))
                {
                    builder();
                }
            }
        }

        internal static void DestroyAtEndOfFrame(Object obj)
        {
            _toDestroy.Add(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (!obj)
            {
                return;
            }

            if (obj is GameObject g)
            {
                foreach (var d in g.Descendants().ToList())
                {
                    foreach (var c in d._components.ToList())
                    {
                        DestroyNow(c);
                    }

                    d._destroyed = true;
                    Objects.Remove(d);
                }

                g.transform._parent?._children.Remove(g.transform);
                return;
            }

            if (obj is Component component && !(obj is Transform))
            {
                component.gameObject._components.Remove(component);
            }

            // OnDestroy is sent here only to behaviours whose Start has run. Unity sends it to any
            // behaviour whose GameObject was ever active.
            if (obj is MonoBehaviour m && m.Started)
            {
                Call(m, "OnDestroy");
            }

            obj._destroyed = true;
        }

        internal static void LoadScene(string name)
        {
            _pendingScene = name;
        }

        internal static void Post(Action action)
        {
            _context.Post(_ => action(), null);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            var routine = new Routine { Owner = owner, Body = body };
            _routines.Add(routine);
            Step(routine);
            return routine;
        }

        private static void Step(Routine routine)
        {
            if (!routine.Body.MoveNext())
            {
                _routines.Remove(routine);
            }
        }

        internal static void Invoke(MonoBehaviour target, string method, float delay)
        {
            _invokes.Add((target, method, Time.time + delay));
        }

        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Calls a message such as Start or Update, whatever its visibility; an exception is logged.
        /// </summary>
        internal static void Call(Component target, string name)
        {
            var type = target.GetType();
            if (!_methods.TryGetValue((type, name), out var method))
            {
                for (var t = type; method == null && t != typeof(Component); t = t.BaseType)
                {
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                _methods[(type, name)] = method;
            }

            try
            {
                // A Start that returns an IEnumerator is invoked here, but the enumerator it
                // returns is discarded. Unity runs it as a coroutine.
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        private class Routine : Coroutine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
        }

        /// <summary>
        /// Continuations posted from other threads run on the main thread at the start of a frame.
        /// </summary>
        private class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                _queue.Enqueue((d, state));
            }

            public void Drain()
            {
                for (var n = _queue.Count; n > 0 && _queue.TryDequeue(out var item); n--)
                {
                    try
                    {
                        item.Item1(item.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }

    public class YieldInstruction
    {
    }

    public class Coroutine : YieldInstruction
    {
    }

    /// <summary>
    /// Resumes a coroutine once the frame is drawn, before the next one starts.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }

        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            isDone = true;
            completed?.Invoke(this);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Application
    {
        private static string _persistentDataPath;

        /// <summary>
        /// Set by the host; PlayerPrefs are loaded again from their file there.
        /// </summary>
        public static string persistentDataPath
        {
            get { return _persistentDataPath; }
            // Unity's persistentDataPath is read-only. Here the host sets it, which creates the
            // directory.
            set
            {
                _persistentDataPath = value;
                Directory.CreateDirectory(value);
                PlayerPrefs.Load();
            }
        }

        public static void Quit()
        {
            // Unity's Quit ends the player, and the editor ignores it. Here it only raises a flag
            // for the host to read.
            Player.QuitRequested = true;
        }
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
        LandscapeLeft = 3,
        AutoRotation = 5,
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here. Unity reports the real display's or window's size.
        /// </summary>
        public static int width { get; } = 1080;
        public static int height { get; } = 1920;
        /// <summary>
        /// Setting the orientation only stores the value here. On a device, Unity rotates the
        /// screen.
        /// </summary>
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
        public static bool autorotateToPortrait { get; set; } = true;
        public static bool autorotateToPortraitUpsideDown { get; set; } = true;
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
    }

    public static class Debug
    {
        /// <summary>
        /// Unity's isDebugBuild is read-only and comes from the build settings.
        /// </summary>
        public static bool isDebugBuild { get; set; }

        /// <summary>
        /// The context argument is ignored here, and each message goes to standard error. Unity
        /// writes to its console and log.
        /// </summary>
        public static void Log(object message, Object context = null)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogWarning(object message, Object context = null)
        {
            Console.Error.WriteLine("Warning: " + message);
        }

        public static void LogError(object message, Object context = null)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception, Object context = null)
        {
            Console.Error.WriteLine("Exception: " + exception);
        }
    }

    /// <summary>
    /// Kept in a JSON file under Application.persistentDataPath, written on every change.
    /// </summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> _values = new Dictionary<string, string>();

        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        internal static void Load()
        {
            _values = File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
        }

        private static void Save()
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(_values));
        }

        public static void SetString(string key, string value)
        {
            _values[key] = value;
            Save();
        }

        public static string GetString(string key)
        {
            return _values.TryGetValue(key, out var value) ? value : "";
        }

        public static bool HasKey(string key)
        {
            return _values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            _values.Remove(key);
            Save();
        }

        public static void DeleteAll()
        {
            _values.Clear();
            Save();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>
        /// At the end of the frame the loaded scene's objects are destroyed and the named scene is built.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            Player.LoadScene(sceneName);
        }
    }
}
