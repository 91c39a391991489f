/*
 * Builds each app scene in code: Register gives Player one builder per Scene name, and each
 * builder creates a Canvas root with its UI controller. Bind fills the controller's unassigned
 * public component and GameObject fields with new child objects through reflection, so every
 * reference the controller reads exists. The builders then reparent some of those children with
 * Put and set the sprites, sizes and active flags the controllers use.
 */
using System.Linq;
using Object = UnityEngine.Object;
using System.Reflection;
using Assets.ValmeTec;
using Assets.ValmeTec.AugmentedImage;
using Assets.ValmeTec.UIControllers;
using easyar;
using UnityEngine;
using UnityEngine.UI;

namespace ValmeTec.Example
{
    /// <summary>
    /// Builds each scene's objects in place of the scene files: what each script binds.
    /// </summary>
    public static class Scenes
    {
        public static void Register()
        {
            Player.RegisterScene(Scene.Home.Name, Home);
            Player.RegisterScene(Scene.EasyARDemo_Auto.Name, Camera);
            Player.RegisterScene(Scene.ScreenshotViewer.Name, ScreenshotViewer);
            Player.RegisterScene(Scene.SceneTester.Name, SceneTester);
            Player.RegisterScene(Scene.About.Name, () => new GameObject("Canvas").AddComponent<AboutUIController>());
        }

        /// <summary>
        /// Gives every unassigned public field whose type is a component or a GameObject a child
        /// object named after the field; a Button gets an Image too.
        /// </summary>
        public static T Bind<T>(T controller) where T : Component
        {
            // typeof(T) is the type at the call site, so Bind must be called with the concrete
            // controller type for its own fields to be found.
            foreach (var field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var type = field.FieldType;
                // The cast to UnityEngine.Object lets Unity's truth test skip fields that already
                // hold a live object, such as Home's prefab fields set before Bind(home).
                if ((type != typeof(GameObject) && !typeof(Component).IsAssignableFrom(type)) || (Object)field.GetValue(controller))
                {
                    continue;
                }

                // Each child gets a RectTransform so that UI sizing such as sizeDelta applies to
                // it.
                var child = new GameObject(field.Name, typeof(RectTransform));
                child.transform.SetParent(controller.transform, false);
                // The Image gives the button a graphic; Home later reads Btn_Scan's Image to set
                // its sprite.
                if (type == typeof(Button))
                {
                    child.AddComponent<Image>();
                }

                // A GameObject field gets the child itself, and a Transform or RectTransform field
                // gets the child's existing transform, since the child already has one. Any other
                // type is added as a new component.
                field.SetValue(controller, type == typeof(GameObject) ? child : typeof(Transform).IsAssignableFrom(type) ? child.transform : (object)child.AddComponent(type));
            }

            return controller;
        }

        private static void Put(Component parent, params Component[] children)
        {
            foreach (var child in children)
            {
                child.transform.SetParent(parent.transform, false);
            }
        }

        private static void Home()
        {
            var bookItem = Player.Asset("BookItem").AddComponent<HomeUIControllerBookItemController>();
            var clock = Player.Asset("WaitingClock").AddComponent<ClockAnimationUIController>();
            var home = new GameObject("Canvas").AddComponent<HomeUIController>();
            // The book item and clock assets are bound before they are used as prefabs, so copies
            // carry their filled fields.
            home.BookItemPrefab = Bind(bookItem).gameObject;
            home.WaitingUIPrefab = Bind(clock).gameObject;
            home.ErrorSprite = new Sprite { name = "Error" };
            home.NoARSupportErrorSprite = new Sprite { name = "NoARSupport" };
            home.DisabledSprite = new Sprite { name = "Disabled" };
            Bind(home);
            home.Btn_Scan.GetComponent<Image>().sprite = new Sprite { name = "Scan" };
            home.Rect_BookPages.sizeDelta = new Vector2(1080, 400);
            // Bind puts every child straight under the Canvas, so these are moved into the
            // slide-out and error panels where the controller expects them.
            Put(home.Rect_ProfileSlideout, home.Button_DimOverlay, home.Img_ProfilePicture2, home.Txt_UserName2, home.Btn_Profile, home.Btn_Settings, home.Btn_About, home.Btn_Logout);
            Put(home.Rect_Error, home.Txt_ErrorText);
            home.Btn_Test.gameObject.SetActive(false);
            home.Rect_Error.gameObject.SetActive(false);
        }

        private static void Camera()
        {
            new GameObject("Main Camera").AddComponent<UnityEngine.Camera>();
            // The tracker that Program's aim and away commands find lives on this object.
            new GameObject("EasyAR", typeof(CameraImageRenderer), typeof(ImageTrackerFrameFilter), typeof(WorldRootController));
            new GameObject("Scenes").AddComponent<ScenesController>().ColoringShader = new Shader("Coloring");
            Bind(new GameObject("Canvas").AddComponent<ARUIController>());
        }

        private static void ScreenshotViewer()
        {
            var viewer = Bind(new GameObject("Canvas").AddComponent<ScreenshotViewerUIController>());
            viewer.Img_Main.gameObject.AddComponent<AspectRatioFitter>();
            Put(viewer.Rect_Controls, viewer.Btn_Delete, viewer.Btn_Download, viewer.Btn_Share, viewer.Btn_Back);
        }

        private static void SceneTester()
        {
            var tester = new GameObject("Canvas").AddComponent<SceneTester>();
            tester.ButtonPrefab = new GameObject("ButtonPrefab", typeof(Image), typeof(Button));
            new GameObject("Text", typeof(Text)).transform.SetParent(tester.ButtonPrefab.transform, false);
            tester.ColoringMaterial = new Material(new Shader("Coloring"));
            Bind(tester);
            // The button prefab can be moved under the books panel only once Bind has created that
            // panel.
            tester.ButtonPrefab.transform.SetParent(tester.Rect_BooksPanel.transform, false);
        }
    }
}
