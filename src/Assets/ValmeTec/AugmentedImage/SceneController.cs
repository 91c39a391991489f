/*
 * Handles one page: it tracks that page's images and shows its prefab scene once the page is
 * captured. Start adds one ImageTargetController for each ETD file, all sharing one Tracker. It
 * also creates a coloring material from ColoringShader and a Coloring3D component that drives it.
 * When a target is found, Coloring3D receives that controller and is unfrozen. Update waits until
 * the target fills more than a quarter of the screen and lies fully in view, then freezes the
 * camera frame and calls CreateScene. The static CurrentSceneController records the most recently
 * found or created scene.
 */
using System;
using static AssetBundleScriptableObject;
using UnityEngine;
using easyar;

namespace Assets.ValmeTec.AugmentedImage
{
    public class SceneController : MonoBehaviour
    {
        public Shader ColoringShader;

        public PrefabDescription SceneData;
        public ImageTrackerFrameFilter Tracker;
        public WorldRootController Root;
        public ImageTargetController TargetController;
        public GameObject Scene;
        private Coloring3D _coloringController;
        private bool _hasTarget;
        private Material _coloringMaterial;

        public static SceneController CurrentSceneController { get; private set; }

        public event Action<SceneController> TargetFound;
        public event Action<SceneController> TargetLost;
        public event Action<SceneController> SceneCreated;

        public void Start()
        {
            if (SceneData.Prefab == null)
            {
                Debug.LogWarning("Scene for \"" + SceneData + "\" has no prefab", this);
            }

            foreach (var targetFile in SceneData.ETDs)
            {
                var newController = gameObject.AddComponent<ImageTargetController>();
                // With strategy None, the controller does not switch this GameObject's active
                // state on found or lost; visibility is handled by CreateScene and DestroyScene.
                newController.ActiveControl = easyar.TargetController.ActiveControlStrategy.None;
                // The target is built directly from the raw bytes of the ETD asset.
                newController.TargetSource = ImageTarget.createFromTargetData(easyar.Buffer.wrapByteArray(targetFile.bytes));
                newController.SourceType = ImageTargetController.DataSource.Target;
                newController.Tracker = Tracker;
                newController.TargetFound += TargetController_TargetFound;
                newController.TargetLost += TargetController_TargetLost;
            }

            _coloringMaterial = new Material(ColoringShader);

            _coloringController = gameObject.AddComponent<Coloring3D>();
            _coloringController.TargetMaterial = _coloringMaterial;
        }

        public void DestroyScene()
        {
            if (Scene != null)
            {
                // The scene is only deactivated, not destroyed, so CreateScene can reactivate it
                // without instantiating it again.
                Scene.SetActive(false);
            }

            // Resetting frozen lets Coloring3D resume binding the live camera texture.
            _coloringController.frozen = false;
            CurrentSceneController = null;
        }

        private void Update()
        {
            if (_hasTarget)
            {
                Debug.Log("Derp: " + Mathf.Round(_coloringController.OnScreenSize / (Camera.main.pixelWidth * Camera.main.pixelHeight) * 100) + "%");
            }

            // The ratio compares OnScreenSize with the screen's pixel count. On a 1920x1080 screen
            // (2073600 px), more than 518400 triggers a capture. Freeze must run before
            // CreateScene so that the captured frame is bound before the scene appears.
            if (_hasTarget && _coloringController.OnScreenSize / (Camera.main.pixelWidth * Camera.main.pixelHeight) > 25 * 0.01f
                && _coloringController.frozen == false && _coloringController.InBounds)
            {
                _coloringController.Freeze();
                CreateScene();
            }
        }

        private void OnGUI()
        {
            if (!Debug.isDebugBuild) return;

            if (!_hasTarget) return;

            GUILayout.BeginArea(new Rect(50, 50, 1000, 600));
            GUIStyle style = new GUIStyle()
            {
                normal =
                {
                    textColor = Color.red
                },
                fontSize = 60
            };

            // The ratio is divided by the 0.25 threshold, so 100% means a capture would trigger. A
            // ratio of 0.125 shows 50%.
            var percentage = (_coloringController.OnScreenSize / (Camera.main.pixelWidth * Camera.main.pixelHeight)) / (25 * 0.01f);
            GUILayout.Label("Percentage: " + Mathf.Round(percentage * 100) + "%", style);
            GUILayout.Label("Offset: " + _coloringController.UvOffset.x + ", " + _coloringController.UvOffset.y, style);
            GUILayout.Label("Size: " + _coloringController.UvScale.x + ", " + _coloringController.UvScale.y, style);

            GUILayout.EndArea();
        }

        public void CreateScene()
        {
            CurrentSceneController = this;
            // Subscribers are notified before the scene object exists on the first call.
            SceneCreated?.Invoke(this);
            if (Scene != null)
            {
                Scene.SetActive(true);
                // When reactivating, the setup below is skipped because it was already applied the
                // first time.
                return;
            }

            Scene = Instantiate(SceneData.Prefab, transform);
            Scene.transform.localPosition = Vector3.zero;
            // The prefab is placed at this object's origin with a fixed rotation and a scale of
            // 0.17.
            Scene.transform.localEulerAngles = new Vector3(-270, 90, -90);
            var scale = 0.17f;
            Scene.transform.localScale = Vector3.one * scale;

            var lights = Scene.GetComponentsInChildren<Light>();
            foreach (var light in lights)
            {
                light.gameObject.AddComponent<LightScaler>();
            }

            var coloredObjects = Scene.GetComponentsInChildren<Coloring3DTarget>();
            foreach (var target in coloredObjects)
            {
                foreach (var meshRenderer in target.GetComponentsInChildren<MeshRenderer>())
                {
                    // sharedMaterial makes every colored mesh use the single material that
                    // Coloring3D updates each frame.
                    meshRenderer.sharedMaterial = _coloringMaterial;
                }
            }


            _coloringController.TargetMaterial = _coloringMaterial;
        }

        private void TargetController_TargetFound(TargetController sender)
        {
            CurrentSceneController = this;

            _coloringController.ImageTarget = (ImageTargetController)sender;
            _hasTarget = true;
            TargetFound?.Invoke(this);

            // This clears a freeze left from an earlier capture, so a newly found target receives
            // live frames again.
            _coloringController.frozen = false;
        }

        private void TargetController_TargetLost(TargetController sender)
        {
            _hasTarget = false;
            TargetLost?.Invoke(this);
        }

        /// <summary>
        /// Keeps a light's range proportional to the world scale of its object. A start range of 10
        /// under a scale of 0.17 becomes 1.7.
        /// </summary>
        private class LightScaler : MonoBehaviour
        {
            private Light _light;
            private float _startRange;

            private void Start()
            {
                _light = GetComponent<Light>();
                _startRange = _light.range;
            }

            private void Update()
            {
                _light.range = _startRange * transform.lossyScale.x;
            }
        }
    }
}
