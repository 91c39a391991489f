// Stand-in for Unity's object model: objects, game objects, components and transforms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool _destroyed;
        private string _name;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public static implicit operator bool(Object o)
        {
            return !ReferenceEquals(o, null) && !o._destroyed;
        }

        /// <summary>
        /// A destroyed object compares equal to null, as in Unity.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && !this;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static void Destroy(Object obj)
        {
            Player.DestroyAtEndOfFrame(obj);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Instantiate(original, null);
        }

        /// <summary>
        /// Clones the whole hierarchy; references that lead inside it are pointed at the clones.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject or a Component can be cloned here, and any other Object, such as a
            // ScriptableObject, fails the cast, whereas Unity's Instantiate copies any Object.
            var source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var clone = CloneTree(source, map);
            foreach (var pair in map.Where(p => p.Key is Component))
            {
                CopyFields(pair.Key, pair.Value, map);
            }

            clone.name = source.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            if (!clone.IsAsset)
            {
                // Awake runs on every cloned component, even on inactive objects, whereas Unity
                // runs it only for objects active in the hierarchy.
                foreach (var component in map.Values.OfType<Component>())
                {
                    Player.Call(component, "Awake");
                }
            }

            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.transform.GetType()) { _active = source._active };
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (var component in source._components.Skip(1))
            {
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                copy._gameObject = clone;
                clone._components.Add(copy);
                map[component] = copy;
            }

            foreach (var child in source.transform._children)
            {
                CloneTree(child.gameObject, map).transform.SetParent(clone.transform, false);
            }

            return clone;
        }

        /// <summary>
        /// Copies what Unity serializes: public fields, and the engine's own state.
        /// </summary>
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields marked with Unity's SerializeField are skipped here, though
                    // Unity copies them. A public field of a type Unity does not serialize, such
                    // as a Dictionary, is copied here, where Unity would leave it at its default.
                    var serialized = type.Assembly == typeof(Object).Assembly || field.IsPublic;
                    if (!serialized || field.IsDefined(typeof(NonSerializedAttribute)) || field.IsInitOnly)
                    {
                        continue;
                    }

                    var value = field.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out var inside))
                    {
                        value = inside;
                    }

                    // The value is assigned as it stands, so an array, list or plain class held in
                    // a field ends up shared by original and clone, whereas Unity gives the clone
                    // its own deep copy of serialized values.
                    field.SetValue(to, value);
                }
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Player.SceneObjects().SelectMany(g => g._components).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> _components = new List<Component>();
        [NonSerialized] internal bool _asset;
        internal bool _active = true;

        public GameObject() : this("New Game Object")
        {
        }

        /// <summary>
        /// RectTransform among the components takes the Transform's place, as in Unity.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform._gameObject = this;
            _components.Add(transform);
            Player.Objects.Add(this);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool IsAsset => transform.root.gameObject._asset;

        public void SetActive(bool value)
        {
            // Only the flag changes: no OnEnable, OnDisable or deferred Awake is called, unlike
            // Unity, which calls them when activity changes.
            _active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Awake runs at once; a UI component turns the object's Transform into a RectTransform.
        /// </summary>
        public Component AddComponent(Type type)
        {
            if (type.Namespace == "UnityEngine.UI" && !(transform is RectTransform))
            {
                var old = transform;
                _components[0] = new RectTransform { _gameObject = this, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            }

            var component = (Component)Activator.CreateInstance(type, true);
            component._gameObject = this;
            _components.Add(component);
            // Awake runs even when the object is inactive, whereas Unity defers it until the
            // object becomes active in the hierarchy.
            if (!IsAsset)
            {
                Player.Call(component, "Awake");
            }

            return component;
        }

        public T GetComponent<T>()
        {
            return _components.Where(c => c).OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        /// <summary>
        /// Searches this object and, depth first, its active children.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            return Descendants(false).SelectMany(g => g._components).Where(c => c).OfType<T>().ToArray();
        }

        internal IEnumerable<GameObject> Descendants(bool includeInactive = true)
        {
            yield return this;
            foreach (var child in transform._children.Where(c => includeInactive || c.gameObject._active).ToList())
            {
                foreach (var g in child.gameObject.Descendants(includeInactive))
                {
                    yield return g;
                }
            }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;

        public override string name
        {
            get { return _gameObject.name; }
            set { _gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.GetComponentsInChildren<T>();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        [field: NonSerialized] internal bool Started { get; set; }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Player.StartCoroutine(this, routine);
        }

        public void Invoke(string methodName, float time)
        {
            Player.Invoke(this, methodName, time);
        }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            // No Awake or OnEnable is called on the new instance, unlike Unity's CreateInstance,
            // which calls both.
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 localEulerAngles
        {
            get { return localRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }

        public Transform parent => _parent;

        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get { return TransformPoint(Vector3.zero); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return localToWorldMatrix.MultiplyPoint3x4(point);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            var p = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 position = this.position, scale = lossyScale;
            var rotation = this.rotation;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                var parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _children.ToList().GetEnumerator();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        /// <summary>
        /// With no layout pass, the rectangle is the size, centred on the pivot.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SpaceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspectorAttribute : Attribute
    {
    }
}
