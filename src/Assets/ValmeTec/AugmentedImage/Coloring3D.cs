/*
 * Projects the live camera image onto the material of a tracked image target so that painted page
 * content can be sampled as a texture. Start obtains the camera renderer's target texture through
 * a callback. Each Update projects the target's four corners to screen space to set InBounds and
 * OnScreenSize. While frozen holds false, Update also passes corner positions and camera matrices
 * to TargetMaterial. Freeze copies the current frame into its own texture so the material keeps
 * that frame while tracking continues.
 */
using System;
using System.Linq;
using easyar;
using UnityEngine;

namespace Assets.ValmeTec.AugmentedImage
{
    public class Coloring3D : MonoBehaviour
    {
        public CameraImageRenderer CameraRenderer;
        public Material TargetMaterial;
        private RenderTexture renderTexture;
        public Optional<bool> frozen;
        private RenderTexture frozenTexture;
        public Vector2 UvOffset = new Vector2(-0.0286f, -0.0005f);
        public Vector2 UvScale = new Vector2(0.9411f, 0.9989f);

        public float OnScreenSize { get; private set; }
        public bool InBounds { get; private set; }

        private ImageTargetController _imageTarget;

        /// <summary>
        /// Reassigning detaches TargetFound from the previous controller, and an equal value
        /// returns early, so only one controller is subscribed at any time.
        /// </summary>
        public ImageTargetController ImageTarget
        {
            get { return _imageTarget; }
            set
            {
                if (_imageTarget == value) return;
                if (_imageTarget != null)
                {
                    _imageTarget.TargetFound -= TargetFound;
                }

                _imageTarget = value;
                _imageTarget.TargetFound += TargetFound;
            }
        }

        private void TargetFound(TargetController sender)
        {
        }

        private void Start()
        {
            frozen = false;

            if (!CameraRenderer)
            {
                CameraRenderer = FindObjectOfType<CameraImageRenderer>();
            }

            if (!CameraRenderer)
            {
                throw new Exception("CameraRenderer is null");
            }

            // renderTexture stays null until the renderer invokes this callback, so Freeze can run
            // before any frame has been captured.
            CameraRenderer.RequestTargetTexture((camera, texture) =>
            {
                renderTexture = texture;
            });
        }

        /// <summary>
        /// Once frozen is true, Update returns before it rebinds _MainTex, so the blitted copy
        /// remains on the material.
        /// </summary>
        public void Freeze()
        {
            if (frozen == true) return;
            frozen = true;

            if (frozenTexture) Destroy(frozenTexture);
            if (renderTexture)
            {
                // The copy has the same size as the camera texture; Blit writes the current camera
                // frame into it.
                frozenTexture = new RenderTexture(renderTexture.width, renderTexture.height, 0 /*No depth/stencil buffer*/);
                Graphics.Blit(renderTexture, frozenTexture);
            }

            TargetMaterial.SetTexture("_MainTex", frozenTexture);
        }

        public void Thaw()
        {
            if (frozenTexture) Destroy(frozenTexture);
        }

        private void Update()
        {
            if (ImageTarget?.Target == null) return;

            var camera = Camera.main;

            // In local space the target is one unit wide, and its half-height is 0.5 divided by
            // aspectRatio(); for example, an aspect of 2 gives y = 0.25.
            var x = 0.5f;
            var y = 0.5f / ImageTarget.Target.aspectRatio();

            // The corners are ordered top-left, bottom-left, top-right, bottom-right and are
            // converted from target local space to world space, then to screen pixels.
            var c = new[]
            {
                new Vector3(-x, y, 0),
                new Vector3(-x, -y, 0),
                new Vector3(x, y, 0),
                new Vector3(x, -y, 0),
            }.Select(ImageTarget.transform.TransformPoint)
                .Select(camera.WorldToScreenPoint).ToArray();

            InBounds = true;
            foreach (var v in c)
            {
                if (v.x < 0) InBounds = false;
                if (v.y < 0) InBounds = false;
                if (v.x > camera.pixelWidth) InBounds = false;
                if (v.y > camera.pixelHeight) InBounds = false;
            }

            // This multiplies the length of the left edge (c0 to c1) by the distance from
            // bottom-left to top-right (c1 to c2) and halves the result. With 400 and 500 pixels
            // it gives 100000.
            OnScreenSize = (Vector3.Distance(c[0], c[1]) * Vector3.Distance(c[1], c[2])) / 2;

            // Live updates stop when frozen has no value or holds true.
            if (frozen.OnNone || frozen.Value || (ImageTarget.Target == null && TargetMaterial == null)) return;

            {
                var data = Matrix4x4.identity;

                // Each corner is scaled by UvScale and shifted by UvOffset before the transform.
                // For the left edge, x = -0.5*0.9411 - 0.0286 = -0.49915.
                var v1 = ImageTarget.transform.TransformPoint(new Vector3(-x * UvScale.x, y * UvScale.y, 0) + (Vector3)UvOffset);
                var v2 = ImageTarget.transform.TransformPoint(new Vector3(-x * UvScale.x, -y * UvScale.y, 0) + (Vector3)UvOffset);
                var v3 = ImageTarget.transform.TransformPoint(new Vector3(x * UvScale.x, y * UvScale.y, 0) + (Vector3)UvOffset);
                var v4 = ImageTarget.transform.TransformPoint(new Vector3(x * UvScale.x, -y * UvScale.y, 0) + (Vector3)UvOffset);
                // Each row holds one world-space corner with w = 1, in the same order as c.
                data.SetRow(0, new Vector4(v1.x, v1.y, v1.z, 1));
                data.SetRow(1, new Vector4(v2.x, v2.y, v2.z, 1));
                data.SetRow(2, new Vector4(v3.x, v3.y, v3.z, 1));
                data.SetRow(3, new Vector4(v4.x, v4.y, v4.z, 1));

                TargetMaterial.SetMatrix("_UvPints", data);
            }
            TargetMaterial.SetMatrix("_RenderingViewMatrix", camera.worldToCameraMatrix);
            // This converts the projection matrix to the GPU convention of the current platform.
            // The false argument means the camera is not rendering into a texture.
            TargetMaterial.SetMatrix("_RenderingProjectMatrix", GL.GetGPUProjectionMatrix(camera.projectionMatrix, false));
            TargetMaterial.SetTexture("_MainTex", renderTexture);
        }

        private void OnDestroy()
        {
            if (frozenTexture) Destroy(frozenTexture);
        }
    }
}
