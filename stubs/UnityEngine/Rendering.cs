// Stand-in for Unity's rendering types as plain data: there is no renderer, so textures hold
// pixels that are copied and encoded for real, and nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000;

        /// <summary>
        /// Any Camera found is returned here. Unity's Camera.main returns an enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        /// <summary>
        /// Camera space looks down -z, as OpenGL's does.
        /// </summary>
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1, 1, -1))
            * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(transform.rotation), Vector3.one)
            * Matrix4x4.TRS(-transform.position, Quaternion.identity, Vector3.one);

        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, (float)pixelWidth / pixelHeight, nearClipPlane, farClipPlane);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(position);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1);
            return new Vector3((clip.x / clip.w + 1) / 2 * pixelWidth, (clip.y / clip.w + 1) / 2 * pixelHeight, -view.z);
        }
    }

    public static class GL
    {
        /// <summary>
        /// The stand-in's device uses OpenGL's conventions, so the matrix is unchanged.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            return proj;
        }
    }

    public class Shader : Object
    {
        public Shader(string name)
        {
            this.name = name;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Matrix4x4> _matrices = new Dictionary<string, Matrix4x4>();

        public Material(Shader shader)
        {
            name = shader?.name;
        }

        public void SetTexture(string name, Texture value)
        {
            _textures[name] = value;
        }

        public Texture GetTexture(string name)
        {
            return _textures.TryGetValue(name, out var t) ? t : null;
        }

        public void SetMatrix(string name, Matrix4x4 value)
        {
            _matrices[name] = value;
        }

        public Matrix4x4 GetMatrix(string name)
        {
            return _matrices.TryGetValue(name, out var m) ? m : Matrix4x4.zero;
        }
    }

    /// <summary>
    /// RGBA pixels, 4 bytes each, row by row.
    /// </summary>
    public class Texture : Object
    {
        internal byte[] _pixels;

        internal Texture(int width, int height, byte[] pixels = null)
        {
            this.width = width;
            this.height = height;
            _pixels = pixels ?? new byte[width * height * 4];
        }

        public int width { get; }
        public int height { get; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height)
        {
        }

        internal Texture2D(int width, int height, byte[] pixels) : base(width, height, pixels)
        {
        }

        /// <summary>
        /// Copies from the screen's buffer, which nothing draws into; outside the frame's drawing
        /// there is no buffer to read, and nothing is copied.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            if (!Player.Drawing)
            {
                Debug.LogError("ReadPixels: the screen can be read only while a frame is drawn");
                return;
            }

            var screen = Player.ScreenPixels;
            if (screen.Length != Screen.width * Screen.height * 4)
            {
                screen = Player.ScreenPixels = new byte[Screen.width * Screen.height * 4];
            }

            for (var y = 0; y < (int)source.height && y + destY < height; y++)
            {
                var count = Math.Min((int)source.width, width - destX) * 4;
                Array.Copy(screen, (((int)source.y + y) * Screen.width + (int)source.x) * 4, _pixels, ((y + destY) * width + destX) * 4, count);
            }
        }

        /// <summary>
        /// Apply does nothing here. In Unity it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        public byte[] EncodeToJPG(int quality = 75)
        {
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WriteJpg(_pixels, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Decodes a PNG or JPEG; null when the bytes are no picture.
        /// </summary>
        internal static Texture2D Decode(byte[] bytes)
        {
            try
            {
                var image = ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                return new Texture2D(image.Width, image.Height, image.Data);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : base(width, height)
        {
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies the pixels into a texture of the same size.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // No scaling happens here, so the source must hold at least as many bytes as the
            // destination. Unity's Blit renders the source into the destination at the
            // destination's size.
            Array.Copy(source._pixels, dest._pixels, dest._pixels.Length);
        }
    }

    public class Light : Behaviour
    {
        public float range = 10;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }

    public class Sprite : Object
    {
    }

    /// <summary>
    /// Immediate-mode GUI calls draw nothing: there is no renderer.
    /// </summary>
    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect)
        {
        }

        public static void Label(string text, GUIStyle style)
        {
        }

        public static void EndArea()
        {
        }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }
}
