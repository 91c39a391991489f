/*
 * Checks how books reach the device and the screens that use them. AssetBundleStorage takes
 * gzipped bundle bytes, writes a file named by the book id under the data path and keeps loaded
 * bundles in _bundleCache. The Home tests follow the first download of book 1, its reuse after a
 * relaunch and a failed download with a retry. The SceneTester test downloads a book, opens a page
 * model and goes back. Progress is watched with ScanReady and Play.Until, which runs frames until
 * a condition holds or fails on timeout.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Assets.ValmeTec;
using Assets.ValmeTec.AugmentedImage;
using Assets.ValmeTec.UIControllers;
using Assets.ValmeTec.Web;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace ValmeTec.Tests
{
    public class BookTests
    {
        private static string StoredBundle => Path.Combine(Application.persistentDataPath, "1.assetbundle");

        /// <summary>
        /// True once a book item exists, is not downloading and the scan button shows its Scan
        /// sprite. The item test uses Unity's object truth check, so a destroyed item counts as
        /// absent. CameraTests uses it too.
        /// </summary>
        internal static bool ScanReady(HomeUIController home)
        {
            var item = Object.FindObjectOfType<HomeUIControllerBookItemController>();
            return item && !item.Downloading && home.Btn_Scan.GetComponent<Image>().sprite.name == "Scan";
        }

        [Fact]
        public void StorageSavesAGzippedBundleCachesItAndKeepsNoFileForCorruptBytes()
        {
            Play.Start(server: false);
            var gzipped = new MemoryStream();
            using (var gzip = new GZipStream(gzipped, CompressionMode.Compress))
            {
                // Bundle content naming one scriptable object with BookId 5. It is gzipped because
                // SaveBookById takes compressed bytes.
                gzip.Write(Encoding.UTF8.GetBytes("{\"assets\":{\"b/list.asset\":{\"type\":\"AssetBundleScriptableObject\",\"fields\":{\"BookId\":5}}}}"));
            }

            Play.Await(AssetBundleStorage.SaveBookById(5, gzipped.ToArray()));
            var path = Path.Combine(Application.persistentDataPath, "5.assetbundle");
            var bundle = Play.Await(AssetBundleStorage.LoadBookById(5));
            Assert.Equal(5, AssetBundleStorage.GetAssetBundlePrefabsScriptableObject(bundle).BookId);
            // A second load returns the same object from the cache instead of reading the file
            // again.
            Assert.Same(bundle, Play.Await(AssetBundleStorage.LoadBookById(5)));

            // These three bytes are not gzip, so the save leaves no file behind. The next load
            // gives null instead of the bundle cached earlier.
            Play.Await(AssetBundleStorage.SaveBookById(5, new byte[] { 1, 2, 3 }));
            Assert.False(File.Exists(path));
            Assert.Null(Play.Await(AssetBundleStorage.LoadBookById(5)));
        }

        [Fact]
        public void TheFirstBookIsDownloadedAtFirstStartAndTheScanButtonOpensTheCameraView()
        {
            Play.Start();
            var home = Play.Load<HomeUIController>(Scene.Home);
            // The clock shows on the scan button while book 1 downloads, so waiting for it first
            // proves a download took place.
            Play.Until(() => home.Btn_Scan.GetComponentInChildren<ClockAnimationUIController>() != null);
            Play.Until(() => ScanReady(home));

            var data = MyPlayerPrefs.BookData.Get();
            Assert.Equal((1, 2), (data.SelectedBook, data.BookVersions[1]));
            Assert.True(File.Exists(StoredBundle));
            Assert.False(Object.FindObjectOfType<HomeUIControllerBookItemController>().Rect_Overlay);

            Play.Click("Btn_Scan");
            // The scene switch takes effect on the next frame.
            Player.Frame();
            Assert.Equal("EasyARDemo_Auto", Player.LoadedScene);
        }

        [Fact]
        public void TheStoredBookAtItsCurrentVersionIsChosenAgainAtTheNextStartWithNoDownload()
        {
            Play.Start();
            var home = Play.Load<HomeUIController>(Scene.Home);
            // Waiting for the cache entry as well means the bundle file is written before its time
            // is read.
            Play.Until(() => ScanReady(home) && AssetBundleStorage._bundleCache.ContainsKey(1));
            var written = File.GetLastWriteTimeUtc(StoredBundle);

            // Relaunch keeps the files and prefs but drops every object and the bundle cache.
            Play.Relaunch();
            home = Play.Load<HomeUIController>(Scene.Home);
            Play.Until(() => home.Btn_Scan.GetComponentInChildren<ClockAnimationUIController>() == null && ScanReady(home));

            // An unchanged write time shows the stored bundle was reused, not downloaded again.
            Assert.Equal(written, File.GetLastWriteTimeUtc(StoredBundle));
            Assert.False(Object.FindObjectOfType<HomeUIControllerBookItemController>().Rect_Overlay);
        }

        [Fact]
        public void AFailedDownloadKeepsTheOverlayAndTheNextClickTriesAgain()
        {
            Play.Start();
            MyPlayerPrefs.BookData.Modify(p => p.SelectedBook = 99);
            var home = Play.Load<HomeUIController>(Scene.Home);
            HomeUIControllerBookItemController item = null;
            Play.Until(() => (item = Object.FindObjectOfType<HomeUIControllerBookItemController>()) != null);
            // Kept so the real address can be put back for the second try.
            var apk = item.Book.apk;
            item.Book.apk = Api.BaseUrl + "/files/missing.bundle";

            Play.Click("Btn_Button");
            Play.Until(() => !item.Downloading);
            // The failed download leaves the overlay up and writes no file.
            Assert.True(item.Rect_Overlay);
            Assert.False(File.Exists(StoredBundle));

            item.Book.apk = apk;
            Play.Click("Btn_Button");
            Play.Until(() => ScanReady(home));
            Assert.True(File.Exists(StoredBundle));
        }

        [Fact]
        public void SceneTesterDownloadsABookAndSpinsAPageModelWithTheColouringMaterial()
        {
            Play.Start();
            var tester = Play.Load<SceneTester>(Scene.SceneTester);
            Play.Until(() => Object.FindObjectsOfType<Text>().Any(t => t.text == "Under the Sea"));
            // ClickLabel invokes the button's handler directly, without running a frame.
            Play.ClickLabel("Farm Friends");
            // No frame has run since the click, so the request can't be done yet, however fast the server is.
            typeof(SceneTester).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tester, null);
            Assert.EndsWith("%", tester.Txt_Loading.text);
            // Each loading text seen while the label shows is collected frame by frame, until the
            // label hides again.
            var seen = new List<string>();
            Play.Until(() =>
            {
                if (tester.Txt_Loading.gameObject.activeSelf)
                {
                    seen.Add(tester.Txt_Loading.text);
                }

                return seen.Count > 0 && !tester.Txt_Loading.gameObject.activeSelf;
            });
            Assert.Contains("Unpacking", seen);

            Play.ClickLabel("lion.jpg");
            Transform model = null;
            // Once built, the page model is the single child of InstanceContainer.
            Play.Until(() => (model = tester.InstanceContainer.transform.Cast<Transform>().SingleOrDefault()) != null);
            var coloured = model.GetComponentsInChildren<Coloring3DTarget>().SelectMany(t => t.GetComponentsInChildren<MeshRenderer>()).ToList();
            Assert.Equal(2, coloured.Count);
            // Both colourable renderers share the tester's colouring material, while the Ground
            // renderer keeps none. Only Coloring3DTarget parts are recoloured.
            Assert.All(coloured, r => Assert.Same(tester.ColoringMaterial, r.sharedMaterial));
            Assert.Null(model.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "Ground").sharedMaterial);
            var angle = tester.InstanceContainer.transform.localEulerAngles.y;
            Player.RunFor(0.2f);
            // The container turns over time, so its y angle differs after 0.2 seconds.
            Assert.NotEqual(angle, tester.InstanceContainer.transform.localEulerAngles.y);

            Play.Click("Btn_Back_2");
            // The first back returns to the book list and the second goes to Home.
            Assert.Contains(Object.FindObjectsOfType<Text>(), t => t.text == "Under the Sea");
            Play.Click("Btn_Back_1");
            Player.Frame();
            Assert.Equal("Home", Player.LoadedScene);
        }
    }
}
