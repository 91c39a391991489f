// Stand-in for the EasyAR SDK and the phone's camera. There is no camera: the player aims the
// tracker at a page by its target's name, and the camera frame is blank.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace easyar
{
    public struct Optional<T>
    {
        private readonly T _value;

        public Optional(T value)
        {
            _value = value;
            OnSome = true;
        }

        public bool OnSome { get; }
        public bool OnNone => !OnSome;
        public T Value => OnSome ? _value : throw new InvalidOperationException("Optional has no value");

        public static implicit operator Optional<T>(T value)
        {
            return new Optional<T>(value);
        }

        public static bool operator ==(Optional<T> a, T b)
        {
            return a.OnSome && Equals(a._value, b);
        }

        public static bool operator !=(Optional<T> a, T b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Optional<T> o && o.OnSome == OnSome && Equals(o._value, _value);
        }

        public override int GetHashCode()
        {
            return OnSome ? _value?.GetHashCode() ?? 0 : -1;
        }
    }

    public class Buffer
    {
        internal byte[] Bytes;

        public static Buffer wrapByteArray(byte[] bytes)
        {
            return new Buffer { Bytes = bytes };
        }
    }

    /// <summary>
    /// The stand-in's target data is the text "NAME ASPECT_RATIO", as in "lion 0.75".
    /// </summary>
    public class ImageTarget
    {
        private string _name;
        private float _aspectRatio;

        public static ImageTarget createFromTargetData(Buffer buffer)
        {
            var parts = System.Text.Encoding.UTF8.GetString(buffer.Bytes).Split(' ');
            return new ImageTarget { _name = parts[0], _aspectRatio = float.Parse(parts[1], CultureInfo.InvariantCulture) };
        }

        public string name()
        {
            return _name;
        }

        public float aspectRatio()
        {
            return _aspectRatio;
        }
    }

    public class TargetController : MonoBehaviour
    {
        public enum ActiveControlStrategy
        {
            None,
        }

        public ActiveControlStrategy ActiveControl;

        public event Action<TargetController> TargetFound;
        public event Action<TargetController> TargetLost;

        internal void Found()
        {
            TargetFound?.Invoke(this);
        }

        internal void Lost()
        {
            TargetLost?.Invoke(this);
        }
    }

    public class ImageTargetController : TargetController
    {
        public enum DataSource
        {
            Target,
        }

        public DataSource SourceType;
        public ImageTarget TargetSource;
        public ImageTrackerFrameFilter Tracker;

        /// <summary>
        /// The loaded target, once the tracker holds it.
        /// </summary>
        public ImageTarget Target { get; internal set; }

        private void Start()
        {
            if (Tracker)
            {
                Tracker.Load(this);
            }
        }
    }

    /// <summary>
    /// The tracker. The player points the camera with Aim and Away.
    /// </summary>
    public class ImageTrackerFrameFilter : MonoBehaviour
    {
        private readonly List<ImageTargetController> _controllers = new List<ImageTargetController>();
        private ImageTargetController _tracked;

        internal void Load(ImageTargetController controller)
        {
            controller.Target = controller.TargetSource;
            _controllers.Add(controller);
        }

        /// <summary>
        /// Puts the page whose target has this name in front of the main camera, facing it, at this
        /// distance in metres; false when no loaded target has the name.
        /// </summary>
        public bool Aim(string targetName, float distance)
        {
            var controller = _controllers.FirstOrDefault(c => c && c.Target.name() == targetName);
            if (controller == null)
            {
                return false;
            }

            if (controller != _tracked)
            {
                Away();
            }

            var camera = Camera.main.transform;
            controller.transform.position = camera.position + camera.forward * distance;
            controller.transform.rotation = camera.rotation;
            if (controller != _tracked)
            {
                _tracked = controller;
                controller.Found();
            }

            return true;
        }

        public void Away()
        {
            var tracked = _tracked;
            _tracked = null;
            if (tracked)
            {
                tracked.Lost();
            }
        }
    }

    public class WorldRootController : MonoBehaviour
    {
    }

    public class CameraImageRenderer : MonoBehaviour
    {
        /// <summary>
        /// Hands over a screen-sized texture with the camera frame, which is blank.
        /// </summary>
        public void RequestTargetTexture(Action<Camera, RenderTexture> targetTextureEventHandler)
        {
            targetTextureEventHandler(Camera.main, new RenderTexture(Screen.width, Screen.height, 0));
        }
    }

    public class MotionTrackerCameraDevice : MonoBehaviour
    {
        public static bool isAvailable()
        {
            return false;
        }
    }

    public class ARKitCameraDevice : MonoBehaviour
    {
        public static bool isAvailable()
        {
            return false;
        }
    }

    /// <summary>
    /// The stand-in phone has an ARCore camera.
    /// </summary>
    public class ARCoreCameraDevice : MonoBehaviour
    {
        public static bool isAvailable()
        {
            return true;
        }
    }
}
