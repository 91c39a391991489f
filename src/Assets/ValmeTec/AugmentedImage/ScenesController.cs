/*
 * Creates one child SceneController for each page of the current scene's asset bundle. Start
 * awaits the bundle and skips pages that lack ETD files. It gives every page controller the shared
 * shader, tracker and root. The TargetLost and SceneCreated events of each page are re-raised with
 * this controller as sender. When a different page's target is found, the previous page's scene is
 * hidden and the new page becomes CurrentScene.
 */
using System;
using System.Linq;
using easyar;
using static AssetBundleScriptableObject;
using UnityEngine;

namespace Assets.ValmeTec.AugmentedImage
{
    public class ScenesController : MonoBehaviour
    {
        public Shader ColoringShader;

        [HideInInspector]
        public ImageTrackerFrameFilter Tracker;
        [HideInInspector]
        public WorldRootController Root;
        [HideInInspector]
        public AssetBundleScriptableObject ScenesData;

        public event Action<ScenesController, SceneController> TargetFound;
        public event Action<ScenesController, SceneController> TargetLost;
        public event Action<ScenesController, SceneController> SceneCreated;


        private async void Start()
        {
            // When these fields are not assigned, the tracker and root are looked up in the scene.
            Tracker = Tracker ?? FindObjectOfType<ImageTrackerFrameFilter>();
            Root = Root ?? FindObjectOfType<WorldRootController>();
            // Because Start is async, the loop below runs only after the asset bundle task
            // completes, which can be frames later.
            ScenesData = AssetBundleStorage.GetAssetBundlePrefabsScriptableObject(await (System.Threading.Tasks.Task<AssetBundle>)Scene.CurrentScene.Data);

            foreach (var prefabDescription in ScenesData.PagesPrefabs)
            {
                // A page without ETD data has nothing to track, so it gets no controller.
                if (!prefabDescription.ETDs.Any())
                {
                    Debug.LogWarning("Image does not have an ETD file: " + prefabDescription.Name);
                    continue;
                }

                var name = "Tracker - ";
                if (prefabDescription.Prefab != null)
                {
                    name += prefabDescription.Prefab.name;
                }
                else
                {
                    name += "Missing Prefab: " + prefabDescription.Name;
                }

                var scene = new GameObject(name);
                scene.transform.SetParent(transform, false);

                // These fields are set right after AddComponent and before the new component's
                // Start runs, which reads SceneData and Tracker.
                var newController = scene.AddComponent<SceneController>();
                newController.ColoringShader = ColoringShader;
                newController.SceneData = prefabDescription;
                newController.Tracker = Tracker;
                newController.Root = Root;

                newController.TargetFound += NewController_TargetFound;
                newController.TargetLost += p => TargetLost?.Invoke(this, p);
                newController.SceneCreated += p => SceneCreated?.Invoke(this, p);
            }
        }

        public SceneController CurrentScene { get; private set; }
        private void NewController_TargetFound(SceneController obj)
        {
            // Only one page scene is visible at a time. Finding the same page again leaves its
            // scene in place.
            if (CurrentScene != null && obj != CurrentScene)
            {
                CurrentScene.DestroyScene();
            }

            CurrentScene = obj;
            TargetFound?.Invoke(this, obj);
        }
    }
}
