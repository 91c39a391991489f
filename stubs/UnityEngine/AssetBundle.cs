// Stand-in for Unity's asset bundles, in a plain format of the stand-in's own: a JSON object
// {"assets": {name: asset}}, gzip-compressed as the server serves it, plain once recompressed.
// An asset is {"type": "TextAsset", "text": ...}, {"type": "GameObject", "name", "active",
// "components": [{"type", field: value}], "children": [...]}, or a ScriptableObject
// {"type": class name, "fields": {...}}. A field that holds an Object names another asset.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        internal static readonly HashSet<string> LoadedPaths = new HashSet<string>();
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();
        private readonly JObject _assets;
        private readonly string _path;
        private readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();

        private AssetBundle(string path, JObject assets)
        {
            _path = path;
            _assets = assets;
            name = Path.GetFileName(path);
        }

        public string[] GetAllAssetNames()
        {
            return _assets.Properties().Select(p => p.Name).ToArray();
        }

        /// <summary>
        /// The same object each time; null for a name the bundle does not hold.
        /// </summary>
        public Object LoadAsset(string name)
        {
            if (!_loaded.TryGetValue(name, out var asset) && _assets[name] is JObject entry)
            {
                asset = _loaded[name] = Build(name, entry);
            }

            return asset;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return LoadAsset(name) as T;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            LoadedPaths.Remove(_path);
            if (unloadAllLoadedObjects)
            {
                foreach (var asset in _loaded.Values)
                {
                    Destroy(asset);
                }
            }
        }

        /// <summary>
        /// A bundle that is already loaded loads again as null, as Unity rejects it.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            // The file is read and parsed before this returns, and only completion waits for the
            // next update. A missing file throws from File.ReadAllBytes here, whereas Unity logs
            // an error and completes with a null assetBundle.
            if (LoadedPaths.Contains(path))
            {
                Debug.LogError("The stand-in holds " + path + " loaded already");
            }
            else if (Read(File.ReadAllBytes(path)) is JObject assets)
            {
                LoadedPaths.Add(path);
                request.assetBundle = new AssetBundle(path, assets);
            }
            else
            {
                Debug.LogError("The stand-in finds no bundle in " + path);
            }

            Player.Post(request.Complete);
            return request;
        }

        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputBundlePath, string outputBundlePath, BuildCompression method)
        {
            // The method argument is ignored: the output is always uncompressed JSON text, written
            // before this returns. Unity recompresses in the background with the requested
            // compression.
            var operation = new AssetBundleRecompressOperation();
            var assets = Read(File.ReadAllBytes(inputBundlePath));
            if (assets == null)
            {
                operation.result = "Failed to recompress: " + inputBundlePath + " is not an AssetBundle";
            }
            else
            {
                File.WriteAllText(outputBundlePath, new JObject { ["assets"] = assets }.ToString());
                operation.success = true;
                operation.result = "Success";
            }

            Player.Post(operation.Complete);
            return operation;
        }

        private static JObject Read(byte[] bytes)
        {
            try
            {
                if (bytes.Length > 1 && bytes[0] == 0x1f && bytes[1] == 0x8b)
                {
                    using (var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
                    using (var plain = new MemoryStream())
                    {
                        gzip.CopyTo(plain);
                        bytes = plain.ToArray();
                    }
                }

                return JObject.Parse(System.Text.Encoding.UTF8.GetString(bytes))["assets"] as JObject;
            }
            catch (Exception e) when (e is InvalidDataException || e is Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }

        private Object Build(string name, JObject entry)
        {
            var type = (string)entry["type"];
            if (type == "TextAsset")
            {
                return new TextAsset((string)entry["text"]) { name = Path.GetFileNameWithoutExtension(name) };
            }

            if (type == "GameObject")
            {
                var root = Player.Asset(name);
                Fill(root, entry);
                return root;
            }

            var scriptable = ScriptableObject.CreateInstance(FindType(type));
            scriptable.name = Path.GetFileNameWithoutExtension(name);
            Populate(scriptable, (JObject)entry["fields"]);
            return scriptable;
        }

        private void Fill(GameObject gameObject, JObject entry)
        {
            gameObject.name = (string)entry["name"];
            gameObject.SetActive((bool?)entry["active"] ?? true);
            foreach (JObject component in entry["components"] ?? new JArray())
            {
                Populate(gameObject.AddComponent(FindType((string)component["type"])), component);
            }

            foreach (JObject child in entry["children"] ?? new JArray())
            {
                var childObject = new GameObject();
                childObject.transform.SetParent(gameObject.transform, false);
                Fill(childObject, child);
            }
        }

        private void Populate(object target, JObject fields)
        {
            foreach (var property in fields.Properties().Where(p => p.Name != "type"))
            {
                var field = target.GetType().GetField(property.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                field.SetValue(target, Convert(property.Value, field.FieldType));
            }
        }

        private object Convert(JToken token, Type type)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                return LoadAsset((string)token);
            }

            if (type.IsArray)
            {
                var items = token.Select(t => Convert(t, type.GetElementType())).ToArray();
                var array = Array.CreateInstance(type.GetElementType(), items.Length);
                Array.Copy(items, array, items.Length);
                return array;
            }

            if (token is JObject fields)
            {
                var value = Activator.CreateInstance(type, true);
                Populate(value, fields);
                return value;
            }

            return token.ToObject(type);
        }

        private static Type FindType(string name)
        {
            if (!Types.TryGetValue(name, out var type))
            {
                type = Types[name] = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine") || a == typeof(Object).Assembly)
                    .SelectMany(a => a.GetTypes())
                    .First(t => t.Name == name && (typeof(Component).IsAssignableFrom(t) || typeof(ScriptableObject).IsAssignableFrom(t)));
            }

            return type;
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRecompressOperation : AsyncOperation
    {
        public bool success { get; internal set; }
        public string result { get; internal set; }
    }

    public struct BuildCompression
    {
        public static readonly BuildCompression Uncompressed = new BuildCompression();
    }
}
