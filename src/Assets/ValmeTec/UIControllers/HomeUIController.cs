/*
 * Builds the home screen: wires the menu buttons, then requests the user's books, screenshots and
 * profile in parallel and fills the lists with the results. Each book item reports status changes
 * back here. The handler stores the selected book and points the scan button at the AR scene with
 * that book's bundle, or shows a waiting indicator while it downloads. Screenshot thumbnails
 * download in the background, and their UI work goes through a concurrent queue that Update runs
 * on the main thread. Any exception in Start is shown in the error panel.
 */
using Assets.ValmeTec.Web;
using Assets.ValmeTec.Web.DataTypes;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.ValmeTec.UIControllers
{
    public class HomeUIController : MonoBehaviour
    {
        /// <summary>
        /// Taken from the scan button in Start and put back when a downloaded book is selected.
        /// </summary>
        [HideInInspector]
        public Sprite NormalSprite;

        public Sprite ErrorSprite;

        public Sprite NoARSupportErrorSprite;

        public Sprite DisabledSprite;

        public GameObject WaitingUIPrefab;

        public GameObject BookItemPrefab;

        [Space]
        public Button Btn_Scan;

        /// <summary>
        /// Filled by download continuations and emptied by Update.
        /// </summary>
        private ConcurrentQueue<System.Action> _actions = new ConcurrentQueue<System.Action>();

        public Button Button_ProfileInfoPanel;

        public RawImage Img_ProfilePicture;

        public Text Txt_UserName;

        public RectTransform Rect_BookPages;

        public RectTransform Rect_Screenshots;

        public RectTransform Rect_ProfileSlideout;
        public Button Button_DimOverlay;

        public RawImage Img_ProfilePicture2;

        public Text Txt_UserName2;

        public Button Btn_Profile;

        public Button Btn_Settings;

        public Button Btn_About;
        public Button Btn_Test;


        public Button Btn_Logout;

        public RectTransform Rect_Error;

        public Text Txt_ErrorText;

        private AssetBundle CurrentBundle;

        private async void Start()
        {
            try
            {
                Rect_Error.gameObject.SetActive(false);


                NormalSprite = Btn_Scan.GetComponent<Image>().sprite;

                // Clears any children already in both lists before they are filled. Destroy takes
                // effect at the end of the frame.
                foreach (Transform child in Rect_BookPages)
                {
                    Destroy(child.gameObject);
                }

                foreach (Transform child in Rect_Screenshots)
                {
                    Destroy(child.gameObject);
                }

                Button_ProfileInfoPanel.onClick.AddListener(() =>
                {
                    Rect_ProfileSlideout.gameObject.SetActive(true);
                });

                Button_DimOverlay.onClick.AddListener(() =>
                {
                    Rect_ProfileSlideout.gameObject.SetActive(false);
                });

                Btn_Logout.onClick.AddListener(Logout_OnClick);

                Btn_Profile.onClick.AddListener(() =>
                {
                    Scene.Profile.Load();
                });

                Btn_Settings.onClick.AddListener(() =>
                {
                    Scene.Settings.Load();
                });

                Btn_About.onClick.AddListener(() =>
                {
                    Scene.About.Load();
                });

                // Shows the no-AR sprite only when none of the three easyar camera devices is
                // available.
                if (!easyar.MotionTrackerCameraDevice.isAvailable() && !easyar.ARKitCameraDevice.isAvailable() && !easyar.ARCoreCameraDevice.isAvailable())
                {
                    Btn_Scan.GetComponent<Image>().sprite = NoARSupportErrorSprite;
                }

                Rect_ProfileSlideout.gameObject.SetActive(false);

                // The three requests run together. WhenAll throws if any of them fails, and the
                // catch below shows that error.
                var booksTask = Api.User_GetMyBooks(this);
                var screenshotsTask = Api.User_GetMyScreenshots(this);
                var userInfoTask = Api.User_GetInfo(this);

                await Task.WhenAll(booksTask, screenshotsTask, userInfoTask);

                UserInfoData info = userInfoTask.Result;

                // A non-empty error string from the user info request ends Start through the
                // catch.
                if (!string.IsNullOrEmpty(info.error))
                {
                    throw new System.Exception(info.error);
                }

                // Falls back to username only when name is null; an empty name is kept.
                string userName = info.name ?? info.username;

                Txt_UserName.text = userName;
                Txt_UserName2.text = userName;

                // This code activates the test button only for status 2 or higher.
                if (info.status >= 2)
                {
                    Btn_Test.gameObject.SetActive(true);
                    Btn_Test.onClick.AddListener(() =>
                    {
                        Scene.SceneTester.Load();
                    });
                }

                if (!string.IsNullOrEmpty(info.avatar))
                {
                    Texture2D texpfp = await Api.DownloadImage(this, info.avatar);
                    Img_ProfilePicture.texture = texpfp;
                    Img_ProfilePicture2.texture = texpfp;
                }

                // The scan button looks disabled until a book item reports its status.
                Btn_Scan.GetComponent<Image>().sprite = DisabledSprite;

                BookUserResponse booksResult = booksTask.Result;
                HomeUIControllerBookItemController firstBook = null;
                foreach (BookUserResponse.BookUser book in booksResult.data)
                {
                    HomeUIControllerBookItemController comp = Instantiate(BookItemPrefab, Rect_BookPages).GetComponent<HomeUIControllerBookItemController>();
                    if (firstBook == null)
                    {
                        firstBook = comp;
                    }

                    comp.StatusChangedEvent += OnBookItemStatusChanged;
                    comp.Init(book);

                    // Get may return null, so ?. makes a missing record match no book. A match
                    // calls OnClick on that item.
                    if (MyPlayerPrefs.BookData.Get()?.SelectedBook == book.book_id)
                    {
                        comp.OnClick();
                    }
                }
                // Without any stored record the first item is clicked. If a record exists but
                // matches no book, nothing is clicked.
                if (!MyPlayerPrefs.BookData.HasKey() && firstBook != null)
                {
                    firstBook.OnClick();
                }

                UserScreenshotsResponse screenshotsResult = screenshotsTask.Result;
                foreach (var item in screenshotsResult.data)
                {
                    if (item.screenshot == null)
                    {
                        continue;
                    }

                    // Each thumbnail gets its own object with a Button and a RawImage, added in
                    // reverse of the list order. Each iteration's lambda captures its own
                    // screenshot.
                    foreach (var screenshot in Enumerable.Reverse(item.screenshot))
                    {
                        var go = new GameObject(item.title);
                        var butt = go.AddComponent<Button>();
                        butt.onClick.AddListener(() => { MyScreenshotsItemClick(butt, screenshot); });
                        var raw = go.AddComponent<RawImage>();

                        // ContinueWith is not tied to the main thread, so the Unity object work is
                        // queued for Update.
                        Api.DownloadImage(this, screenshot.image_url).ContinueWith(req =>
                        {
                            _actions.Enqueue(() =>
                            {
                                var result = req.Result;
                                // A download that yields null removes the thumbnail object.
                                if (result == null)
                                {
                                    Destroy(go);
                                    return;
                                }
                                raw.texture = result;
                                raw.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(result.width, result.height);
                                var ratio = go.AddComponent<AspectRatioFitter>();
                                // The ratio is width over height: a 1080x1920 image gives 0.5625,
                                // and the layout's width then sets the height.
                                ratio.aspectRatio = result.width / (float)result.height;
                                ratio.aspectMode = AspectRatioFitter.AspectMode.WidthControlsHeight;
                            });
                        });

                        // worldPositionStays is false, so the object takes the list's local space.
                        go.transform.SetParent(Rect_Screenshots.transform, false);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The full exception text, stack included, goes into the error panel.
                Txt_ErrorText.text = ex.ToString();
                Rect_Error.gameObject.SetActive(true);
                Debug.LogException(ex);
            }
        }

        private void OnBookItemStatusChanged(HomeUIControllerBookItemController sender)
        {
            // Stores the sender's book as the selection that Start restores next time.
            MyPlayerPrefs.BookData.Modify(p =>
            {
                p.SelectedBook = sender.Book.book_id;
            });

            // Drops the previous book's listener and any waiting indicator before binding again.
            Btn_Scan.onClick.RemoveAllListeners();

            foreach (Transform child in Btn_Scan.transform)
            {
                Destroy(child.gameObject);
            }

            if (!sender.Downloading)
            {
                // The bundle is loaded at the time of the status change, and the listener keeps it
                // for the click.
                var bundle = AssetBundleStorage.LoadBookById(sender.Book.book_id);
                Btn_Scan.onClick.AddListener(() =>
                {
                    Scene.EasyARDemo_Auto.Load(bundle);
                });
                Btn_Scan.GetComponent<Image>().sprite = NormalSprite;
            }
            else
            {
                // While the book downloads, the scan button holds only a waiting indicator and has
                // no listener.
                Instantiate(WaitingUIPrefab, Btn_Scan.transform);
            }
        }

        private void MyScreenshotsItemClick(object sender, UserScreenshotsResponse.Screenshots_Screenshot item)
        {
            // The sender argument is not used; only the screenshot data is passed on.
            Scene.ScreenshotViewer.Load(item);
        }

        private void Update()
        {
            // Runs the queued download results on the main thread, one after another, until the
            // queue is empty.
            while (_actions.TryDequeue(out var action))
            {
                action?.Invoke();
            }
        }

        private void Logout_OnClick()
        {
            // The session key is deleted before the login scene loads.
            MyPlayerPrefs.SessionKey.Delete();
            Scene.Login.Load();
        }
    }
}
