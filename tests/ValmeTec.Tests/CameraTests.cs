/*
 * Drives the camera scene with a book loaded. OpenCamera goes to Home, waits for book 1, clicks
 * scan and waits until two image targets are registered. The tests then steer the tracker with Aim
 * and Away to bring pages into and out of view. They check when a page's scene is built and its
 * material frozen, which buttons show, and that finished pages and saved screenshots reach the
 * server. They also cover the screenshot viewer's save, share, back and delete.
 */
using System;
using System.IO;
using System.Linq;
using Assets.ValmeTec;
using Assets.ValmeTec.AugmentedImage;
using Assets.ValmeTec.UIControllers;
using Assets.ValmeTec.Web;
using easyar;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace ValmeTec.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// Returns the scene's ARUIController once two ImageTargetController instances have a
        /// target.
        /// </summary>
        private static ARUIController OpenCamera()
        {
            Play.Start();
            var home = Play.Load<HomeUIController>(Scene.Home);
            Play.Until(() => BookTests.ScanReady(home));
            Play.Click("Btn_Scan");
            Play.Until(() => Object.FindObjectsOfType<ImageTargetController>().Count(c => c.Target != null) == 2);
            return Object.FindObjectOfType<ARUIController>();
        }

        /// <summary>
        /// The page controller named by its image file, or null when there is none. Two controllers
        /// with the same name would make SingleOrDefault throw.
        /// </summary>
        private static SceneController Page(string name)
        {
            return Object.FindObjectsOfType<SceneController>().SingleOrDefault(s => s.SceneData.Name == name);
        }

        [Fact]
        public void ANearPageIsFrozenBuiltAndRegisteredAFarOneIsNotASecondReplacesItAndBackTwiceGoesHome()
        {
            var ui = OpenCamera();
            var tracker = Object.FindObjectOfType<ImageTrackerFrameFilter>();
            var lion = Page("lion.jpg");
            Assert.Null(Page("title.jpg"));

            // At this larger value the page becomes current, but no scene is built and the
            // material still shows the live camera texture.
            Assert.True(tracker.Aim("lion", 3));
            Player.RunFor(0.3f);
            Assert.Same(lion, Object.FindObjectOfType<ScenesController>().CurrentScene);
            Assert.Null(lion.Scene);
            var material = lion.GetComponent<Coloring3D>().TargetMaterial;
            var live = material.GetTexture("_MainTex");
            Assert.Equal(1, material.GetMatrix("_UvPints")[3, 3]);

            // Nearer, the page freezes: Save and Share show, the top overlay hides and _MainTex
            // becomes a new RenderTexture.
            tracker.Aim("lion", 1.6f);
            Play.Until(() => ui.BtnSave.gameObject.activeSelf);
            Assert.True(ui.BtnShare.gameObject.activeSelf);
            Assert.False(ui.Overlay_Top.gameObject.activeSelf);
            Assert.IsType<RenderTexture>(material.GetTexture("_MainTex"));
            Assert.NotSame(live, material.GetTexture("_MainTex"));
            var coloured = lion.Scene.GetComponentsInChildren<Coloring3DTarget>().SelectMany(t => t.GetComponentsInChildren<MeshRenderer>()).ToList();
            Assert.Equal(2, coloured.Count);
            Assert.All(coloured, r => Assert.Same(material, r.sharedMaterial));
            // The page also counts as completed on the server, as page 11 of the reader's single
            // book.
            Assert.Contains(11, Play.Await(Api.User_GetMyBooks(Play.Context())).data.Single().completed_pages);

            var horse = Page("horse.jpg");
            tracker.Aim("horse", 1.7f);
            // Aiming at the horse builds its scene and records page 12. The lion's scene is then
            // hidden, not destroyed.
            Play.Until(() => horse.Scene && Play.Await(Api.User_GetMyBooks(Play.Context())).data.Single().completed_pages.Contains(12));
            Assert.False(lion.Scene.activeSelf);
            Assert.Same(horse, Object.FindObjectOfType<ScenesController>().CurrentScene);

            // With the target gone, the first back only clears the frozen page and brings the
            // overlay back. The second back leaves for Home.
            tracker.Away();
            Play.Click("BtnBack");
            Player.Frame();
            Assert.False(horse.Scene.activeSelf);
            Assert.False(ui.BtnSave.gameObject.activeSelf);
            Assert.True(ui.Overlay_Top.gameObject.activeSelf);
            Play.Click("BtnBack");
            Player.Frame();
            Assert.Equal("Home", Player.LoadedScene);
        }

        [Fact]
        public void APageOfABookTheReaderDoesNotOwnIsBuiltButGetsNoSaveOrShare()
        {
            Play.Start();
            // Book 2 is downloaded and stored by hand, and the camera scene is opened with it,
            // because the reader's list holds only book 1.
            var download = Api.DownloadAssetBundle(Play.Context(), Api.BaseUrl + "/files/sea.bundle");
            Play.Await(download.Task);
            Play.Await(AssetBundleStorage.SaveBookById(2, download.DownloadHandlerBuffer.data));
            Scene.EasyARDemo_Auto.Load(AssetBundleStorage.LoadBookById(2));
            Play.Until(() => Object.FindObjectsOfType<ImageTargetController>().Any(c => c.Target != null));
            var ui = Object.FindObjectOfType<ARUIController>();

            Object.FindObjectOfType<ImageTrackerFrameFilter>().Aim("whale", 1.6f);
            Play.Until(() => Page("whale.jpg").Scene);
            // Half a second gives the buttons time to appear if they were going to.
            Player.RunFor(0.5f);
            Assert.False(ui.BtnSave.gameObject.activeSelf || ui.BtnShare.gameObject.activeSelf);
        }

        [Fact]
        public void ShareOffersTheScreenAndSaveUploadsItShowsThePreviewAndBringsTheButtonsBack()
        {
            var ui = OpenCamera();
            Object.FindObjectOfType<ImageTrackerFrameFilter>().Aim("horse", 1.7f);
            Play.Until(() => ui.BtnSave.gameObject.activeSelf);

            // Standard error is captured so that any ReadPixels complaint during share or save can
            // be checked.
            var stderr = Console.Error;
            var errors = new StringWriter();
            Console.SetError(errors);
            try
            {
                Assert.Matches("Share sheet .*: image/jpg content://media/", Play.ClickPrinting("BtnShare"));
                Play.Click("BtnSave");
                // Back stays hidden while the preview shows. Save coming back marks the end of the
                // upload.
                Play.Until(() => ui.Screenshot_Preview.texture);
                Assert.False(ui.BtnBack.gameObject.activeSelf);
                Play.Until(() => ui.BtnSave.gameObject.activeSelf);
            }
            finally
            {
                Console.SetError(stderr);
            }

            // Both read the screen at the end of a frame, while it is drawn.
            Assert.DoesNotContain("ReadPixels", errors.ToString());

            Assert.False(ui.Screenshot_Preview.gameObject.activeSelf);
            var snapshots = Play.Await(Api.User_GetMyScreenshots(Play.Context())).data.Single().screenshot;
            // The server then lists screenshots for pages 11 and 12, in that order.
            Assert.Equal(new[] { 11, 12 }, snapshots.Select(s => s.book_page_id));
        }

        private static ScreenshotViewerUIController OpenTile()
        {
            // Screenshot tiles are buttons under Rect_Screenshots, named by book.
            Play.Until(() => Object.FindObjectsOfType<Button>().Any(b => b.transform.parent.name == "Rect_Screenshots"));
            Play.Click("Rect_Screenshots/Farm Friends");
            // Two frames let the viewer scene load and start.
            Player.Frame();
            Player.Frame();
            var viewer = Object.FindObjectOfType<ScreenshotViewerUIController>();
            Play.Until(() => viewer.Img_Main.texture);
            return viewer;
        }

        [Fact]
        public void ViewerTogglesItsControlsSavesToTheGallerySharesGoesBackAndDeletes()
        {
            Play.Start();
            Play.Load<HomeUIController>(Scene.Home);
            var viewer = OpenTile();
            // The ratio is the snapshot's width over its height, 64/48 ≈ 1.333, compared to three
            // decimal places.
            Assert.Equal(64 / 48f, viewer.Img_Main.GetComponent<AspectRatioFitter>().aspectRatio, 3);

            // Tapping the image hides the controls, and the second tap brings them back.
            Play.Click("Btn_Image");
            Assert.False(viewer.Rect_Controls.gameObject.activeSelf);
            Play.Click("Btn_Image");
            Assert.StartsWith("Toast: Image saved: Screenshot_", Play.ClickPrinting("Btn_Download"));
            // Saving writes exactly one file into the gallery folder under the data path.
            Assert.Single(Directory.GetFiles(Path.Combine(Application.persistentDataPath, "gallery")));
            Assert.Matches("Share sheet .*: image/jpg content://media/", Play.ClickPrinting("Btn_Share"));
            Play.Click("Btn_Back");
            Player.Frame();
            Assert.Equal("Home", Player.LoadedScene);

            OpenTile();
            // Deleting returns to Home and leaves the server's screenshot list empty.
            Play.Click("Btn_Delete");
            Play.Until(() => Player.LoadedScene == "Home");
            Assert.Empty(Play.Await(Api.User_GetMyScreenshots(Play.Context())).data);
        }
    }
}
