/*
 * Persists values in Unity PlayerPrefs under fixed keys, sets the screen orientation once at
 * startup, and names the app's scenes. Each MyPlayerPrefs instance is bound to one key: the base
 * class stores raw strings, while the generic subclass stores an object as JSON under the same
 * key. BookData keeps a PlayerPrefs_BookClientData this way. Scene.Load records the target as
 * CurrentScene, plus any payload in Data, before asking SceneManager to switch, so scripts in the
 * new scene can read them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Assets.ValmeTec
{
    public class MyPlayerPrefs
    {
        /// <summary>
        /// Shared static instances are the only way callers reach a stored key, because the
        /// constructor is protected.
        /// </summary>
        public static MyPlayerPrefs SessionKey = new MyPlayerPrefs("SessionKey");
        public static MyPlayerPrefs<PlayerPrefs_BookClientData> BookData = new MyPlayerPrefs<PlayerPrefs_BookClientData>("BookData");

        private readonly string _key;

        public void Set(string value)
        {
            PlayerPrefs.SetString(_key, value);
        }
        
        public string Get()
        {
            return PlayerPrefs.GetString(_key);
        }
        
        public bool HasKey()
        {
            return PlayerPrefs.HasKey(_key);
        }
        
        public void Delete()
        {
            PlayerPrefs.DeleteKey(_key);
        }
        
        public static void DeleteAll()
        {
            PlayerPrefs.DeleteAll();
        }
        
        protected MyPlayerPrefs(string key)
        {
            _key = key; 
        }
    }

    public class MyPlayerPrefs<T> : MyPlayerPrefs where T : class, new()
    {
        public MyPlayerPrefs(string key) : base(key)
        {
        }
        
        public void Set(T value)
        {
            base.Set(JsonConvert.SerializeObject(value));
        }
        
        /// <summary>
        /// Hides the string Get, so callers holding the generic type always get the JSON-decoded
        /// object.
        /// </summary>
        public new T Get()
        {
            return JsonConvert.DeserializeObject<T>(base.Get());
        }

        /// <summary>
        /// Reads, mutates and writes back in one call. If f throws, Set is skipped and the stored
        /// value stays as it was.
        /// </summary>
        public void Modify(Action<T> f)
        {
            T o = Get();
            // When Get yields null, a fresh T is used, so the first Modify on an unset key still
            // saves an object.
            if(o == null) o = new T();
            f(o);
            Set(o);
        }
    }
    
    public class OrientationHelper : MonoBehaviour
    {
        public bool IsPortrait;
        
        void Start()
        {
            // Start forces a starting orientation and limits autorotation to the matching pair of
            // orientations.
            if(IsPortrait)
            {
                Screen.orientation = ScreenOrientation.Portrait;
                Screen.autorotateToPortrait = true;
                Screen.autorotateToPortraitUpsideDown = true;
                Screen.autorotateToLandscapeLeft = false;
                Screen.autorotateToLandscapeRight = false;
            }else 
            {
                Screen.orientation = ScreenOrientation.LandscapeLeft;
                Screen.autorotateToPortrait = false;
                Screen.autorotateToPortraitUpsideDown = false;
                Screen.autorotateToLandscapeLeft = true;
                Screen.autorotateToLandscapeRight = true;
            }
        }

        void Update()
        {
            // On the first frame, this switches to AutoRotation within the limits set in Start.
            // The component then removes itself, so this runs only once.
            Screen.orientation = ScreenOrientation.AutoRotation;
            Destroy(this);
        }
    }

    public class PlayerPrefs_BookClientData
    {
        public int                      SelectedBook  { get; set; }
        public Dictionary<int, int>     BookVersions  { get; set; } = new Dictionary<int, int>();    // DbId, Version
    }
    
    public class Scene
    {
        public readonly string Name;

        public static Scene CurrentScene { get; private set; }

        private Scene(string name)
        {
            Name = name;
        }

        public object Data { get; private set; } 

        public void Load()
        {
            CurrentScene = this;
            SceneManager.LoadScene(Name);
        }

        public void Load(object data)
        {
            CurrentScene = this;
            // Data stays on the instance. A later Load() without data on the same Scene keeps the
            // earlier payload.
            Data = data;
            SceneManager.LoadScene(Name);
        }
        
        public static readonly Scene Profile = new Scene("Profile");
        public static readonly Scene Settings = new Scene("Settings");
        public static readonly Scene About = new Scene("About");
        public static readonly Scene Home = new Scene("Home");
        public static readonly Scene Login = new Scene("Login");
        public static readonly Scene Login_Wechat = new Scene("Login_Wechat");
        public static readonly Scene EasyARDemo_Auto = new Scene("EasyARDemo_Auto");
        public static readonly Scene WallOfText = new Scene("WallOfText");
        public static readonly Scene ScreenshotViewer = new Scene("ScreenshotViewer");
        public static readonly Scene SceneTester = new Scene("SceneTester");
    }
}
