// Stand-in for the phone behind Unity's Android bridge: only the Java calls the app makes. The
// gallery is a folder under Application.persistentDataPath; the share sheet and toasts are printed.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public delegate void AndroidJavaRunnable();

    public class AndroidJavaObject
    {
        private static int _galleryCount;
        private static readonly AndroidJavaObject Activity = new AndroidJavaObject("android.app.Activity");
        private readonly string _className;
        private readonly Dictionary<string, object> _fields = new Dictionary<string, object>();

        /// <summary>
        /// The Java value this object wraps: a string's text, a bitmap's bytes.
        /// </summary>
        private readonly object _value;

        public AndroidJavaObject(string className, params object[] args)
        {
            _className = className;
            _value = args.Length > 0 ? args[0] : null;
        }

        public override string ToString()
        {
            return Text(_value);
        }

        private static string Text(object o)
        {
            return o is AndroidJavaObject j ? j.ToString() : o?.ToString();
        }

        public T Call<T>(string methodName, params object[] args)
        {
            return (T)Dispatch(methodName, args);
        }

        public void Call(string methodName, params object[] args)
        {
            Dispatch(methodName, args);
        }

        public T GetStatic<T>(string fieldName)
        {
            return (T)Dispatch(fieldName, new object[0]);
        }

        public T CallStatic<T>(string methodName, params object[] args)
        {
            return (T)Dispatch(methodName, args);
        }

        private object Dispatch(string member, object[] args)
        {
            // Only these class-and-member pairs answer here, and any other throws
            // NotSupportedException, whereas Unity forwards the call through JNI to the real Java
            // class.
            switch (_className + "." + member)
            {
                case "com.unity3d.player.UnityPlayer.currentActivity":
                    return Activity;
                case "android.app.Activity.getContentResolver":
                    return new AndroidJavaObject("android.content.ContentResolver");
                // The runnable runs at once on the calling thread, whereas Android queues it for
                // the UI thread unless the caller is already on that thread.
                case "android.app.Activity.runOnUiThread":
                    ((AndroidJavaRunnable)args[0])();
                    return null;
                case "android.app.Activity.startActivity":
                    var chooser = (AndroidJavaObject)args[0];
                    var intent = (AndroidJavaObject)chooser._fields["android.intent.extra.INTENT"];
                    Console.WriteLine("Share sheet \"" + Text(chooser._fields["android.intent.extra.TITLE"]) + "\": " + Text(intent._fields["type"]) + " " + Text(intent._fields["android.intent.extra.STREAM"]));
                    return null;
                case "android.graphics.BitmapFactory.decodeByteArray":
                    var bytes = new byte[(int)args[2]];
                    Array.Copy((byte[])args[0], (int)args[1], bytes, 0, bytes.Length);
                    return Texture2D.Decode(bytes) == null ? null : new AndroidJavaObject("android.graphics.Bitmap", bytes);
                case "android.provider.MediaStore$Images$Media.insertImage":
                    var gallery = Path.Combine(Application.persistentDataPath, "gallery");
                    Directory.CreateDirectory(gallery);
                    File.WriteAllBytes(Path.Combine(gallery, Text(args[2])), (byte[])((AndroidJavaObject)args[1])._value);
                    return new AndroidJavaObject("java.lang.String", "content://media/external/images/media/" + ++_galleryCount);
                case "android.net.Uri.parse":
                    return new AndroidJavaObject("android.net.Uri", Text(args[0]));
                case "android.content.Intent.ACTION_SEND":
                    return "android.intent.action.SEND";
                case "android.content.Intent.EXTRA_STREAM":
                    return "android.intent.extra.STREAM";
                case "android.content.Intent.setAction":
                case "android.content.Intent.setType":
                    _fields[member.Substring(3).ToLower()] = args[0];
                    return this;
                case "android.content.Intent.putExtra":
                    _fields[Text(args[0])] = args[1];
                    return this;
                case "android.content.Intent.createChooser":
                    return new AndroidJavaObject("android.content.Intent").Call<AndroidJavaObject>("putExtra", "android.intent.extra.INTENT", args[0])
                        .Call<AndroidJavaObject>("putExtra", "android.intent.extra.TITLE", args[1]);
                // The context and the duration are ignored, and show only prints the text, unlike
                // Android, which draws the toast on screen for that duration.
                case "android.widget.Toast.makeText":
                    return new AndroidJavaObject("android.widget.Toast", args[1]);
                case "android.widget.Toast.show":
                    Console.WriteLine("Toast: " + Text(_value));
                    return null;
                default:
                    throw new NotSupportedException("The stand-in phone has no " + _className + "." + member);
            }
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className)
        {
        }
    }
}
