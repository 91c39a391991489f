/*
 * Frames the AR camera view with four overlay strips until a scene is created; then it registers a
 * book page through the API and swaps the overlay for the save and share buttons. Save captures
 * the framebuffer with the buttons hidden, previews it and uploads it under the stored page id.
 * Share captures the framebuffer again and passes it to Android's share chooser through
 * MediaStore. bookPageId is the shared state: -1 means no page, and the back button either goes
 * home or clears the page, destroys the scene and restores the overlay. Start subscribes to
 * SceneCreated, so scenes created before it runs are not seen.
 */
using Assets.ValmeTec.AugmentedImage;
using Assets.ValmeTec.Web;
using Assets.ValmeTec.Web.DataTypes;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.ValmeTec.UIControllers
{
    public class ARUIController : MonoBehaviour
    {
        /// <summary>
        /// Taken in Start as the first ScenesController found in the scene, so one is expected to
        /// exist. SaveImage reads its CurrentScene.
        /// </summary>
        private ScenesController _scenesController;

        /// <summary>
        /// -1 means no page is registered for the current scene. SceneCreated sets it from the
        /// server reply and the back button resets it. SaveImage uploads only when it is 1 or more.
        /// </summary>
        private int bookPageId = -1;

        [Space]
        public Button BtnSave;
        public Button BtnShare;

        public RectTransform Rect_FrameHelper;

        public RectTransform Overlay_Top, Overlay_Bottom, Overlay_Left, Overlay_Right;

        public Button BtnBack;

        public RawImage Screenshot_Preview;

        private void Start()
        {
            // Initial state: the preview and both action buttons are hidden and the overlay is
            // shown, until a scene is created.
            Screenshot_Preview.gameObject.SetActive(false);

            BtnBack.onClick.AddListener(OnBackButtonClick);

            BtnShare.onClick.AddListener(BtnShareOnClick);
            BtnShare.gameObject.SetActive(false);
            BtnSave.onClick.AddListener(BtnSaveOnClick);
            BtnSave.gameObject.SetActive(false);

            Overlay_Top.gameObject.SetActive(true);
            Overlay_Bottom.gameObject.SetActive(true);
            Overlay_Left.gameObject.SetActive(true);
            Overlay_Right.gameObject.SetActive(true);

            _scenesController = FindObjectsOfType<ScenesController>().FirstOrDefault();
            _scenesController.SceneCreated += ScenesController_SceneCreated;
        }

        private void Update()
        {
            // Sized every frame so a resize or rotation is followed. For 1080x1920, top and bottom
            // are 1080x240 and the sides are 135x1440, which is 1920 minus both 240 strips.
            Overlay_Top.sizeDelta = new Vector2(Screen.width, Screen.height * 0.125f);
            Overlay_Bottom.sizeDelta = new Vector2(Screen.width, Screen.height * 0.125f);
            Overlay_Left.sizeDelta = new Vector2(Screen.width * 0.125f, Screen.height - Overlay_Top.sizeDelta.y - Overlay_Bottom.sizeDelta.y);
            Overlay_Right.sizeDelta = new Vector2(Screen.width * 0.125f, Screen.height - Overlay_Top.sizeDelta.y - Overlay_Bottom.sizeDelta.y);
        }

        private async void ScenesController_SceneCreated(ScenesController scenes, SceneController scene)
        {
            // Runs once the scenes controller creates a scene; the frame helper is only needed
            // before that.
            Rect_FrameHelper.gameObject.SetActive(false);

            AddBookPageUserResponse response = await Api.Book_MyBooksAddPage(this, scene.SceneData.Name);
            // Status 1 counts as success. On any other status only msg is logged, the buttons stay
            // hidden and bookPageId keeps its value.
            if (response.status == 1)
            {
                bookPageId = response.data.book_page_id;
                ShowButtons(true);
            }
            else
            {
                Debug.LogError(response.msg);
            }
        }

        private async Task SaveImage()
        {
            // All three buttons are hidden first so the capture below does not contain them.
            BtnShare.gameObject.SetActive(false);
            BtnSave.gameObject.SetActive(false);
            BtnBack.gameObject.SetActive(false);

            // Waits for the end of the frame, when the hidden buttons are gone from the
            // framebuffer and ReadPixels can copy it.
            await new WaitForEndOfFrame().Task(this);

            // The texture matches the screen size; ReadPixels copies the whole framebuffer into it
            // and Apply uploads the pixels so the RawImage can show them.
            Texture2D tex = new Texture2D(Screen.width, Screen.height);
            tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            tex.Apply();

            // Copy image to screenshot preview object
            Screenshot_Preview.gameObject.SetActive(true);
            await Task.Delay(16);
            Screenshot_Preview.texture = tex;

            // The upload needs both a named current scene and a registered page id (1 or more).
            if (_scenesController.CurrentScene?.SceneData?.Name == null)
            {
                return;
            }

            if (bookPageId < 1)
            {
                return;
            }

            VoidResponse response = await Api.Screenshot_Upload(
                this,
                bookPageId,

                tex);

            // An upload error is only logged, so the cleanup below runs whether or not the upload
            // worked.
            if (response.error != null)
            {
                Debug.LogError(response.error);
            }

            // Keeps the preview up for one second, then clears it, destroys the texture and brings
            // the buttons back.
            await Task.Delay(1000);

            Screenshot_Preview.gameObject.SetActive(false);
            Screenshot_Preview.texture = null;
            Destroy(tex);

            BtnShare.gameObject.SetActive(true);
            BtnSave.gameObject.SetActive(true);
            BtnBack.gameObject.SetActive(true);
        }

        /// <summary>
        /// The action buttons and the overlay are opposites: true shows save and share and hides
        /// all four strips, and false does the reverse. The back button is not changed here.
        /// </summary>
        private void ShowButtons(bool state)
        {
            BtnShare.gameObject.SetActive(state);
            BtnSave.gameObject.SetActive(state);
            Overlay_Top.gameObject.SetActive(!state);
            Overlay_Bottom.gameObject.SetActive(!state);
            Overlay_Left.gameObject.SetActive(!state);
            Overlay_Right.gameObject.SetActive(!state);
        }

        private async void BtnSaveOnClick()
        {
            // Wraps the Task so a UnityEvent listener can start it.
            await SaveImage();
        }

        private async void BtnShareOnClick()
        {
            // Android-only: each step below goes through the JNI bridge to the current Unity
            // activity.
            AndroidJavaObject currentActivity = new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity");

            await new WaitForEndOfFrame().Task(this);
            Texture2D image = new Texture2D(Screen.width, Screen.height);
            image.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            image.Apply();


            //converttobyte
            byte[] bytes = image.EncodeToJPG();
            // Only the JPEG bytes are needed after encoding, so the texture is destroyed at once.
            Destroy(image);
            AndroidJavaObject bitmapFactory = new AndroidJavaClass("android.graphics.BitmapFactory");
            // insertImage takes an Android Bitmap, so the bytes are decoded into one.
            AndroidJavaObject bitmap = bitmapFactory.CallStatic<AndroidJavaObject>("decodeByteArray", bytes, 0, bytes.Length);
            // Random.Range with ints excludes its maximum, so names run from Screenshot_10000 to
            // Screenshot_99998.
            string imgName = "Screenshot_" + Random.Range(10000, 99999) + ".jpg";
            AndroidJavaObject contentResolver = currentActivity.Call<AndroidJavaObject>("getContentResolver");
            AndroidJavaObject imageName = new AndroidJavaObject("java.lang.String", imgName);
            AndroidJavaObject description = new AndroidJavaObject("java.lang.String", "ValmeTec Screenshot");
            // insertImage saves the bitmap to the device image store and returns its content URI
            // as a string, which is parsed into a Uri for the intent.
            AndroidJavaObject imageContent = new AndroidJavaClass("android.provider.MediaStore$Images$Media").CallStatic<AndroidJavaObject>("insertImage", contentResolver, bitmap, imageName, description);
            AndroidJavaClass uriClass = new AndroidJavaClass("android.net.Uri");
            AndroidJavaObject uriObject = uriClass.CallStatic<AndroidJavaObject>("parse", imageContent);

            //message
            AndroidJavaClass intentClass = new AndroidJavaClass("android.content.Intent");
            AndroidJavaObject intentObject = new AndroidJavaObject("android.content.Intent");
            // An ACTION_SEND intent that carries the image URI as EXTRA_STREAM.
            intentObject.Call<AndroidJavaObject>("setAction", intentClass.GetStatic<string>("ACTION_SEND"));
            intentObject.Call<AndroidJavaObject>("setType", "image/jpg");
            intentObject.Call<AndroidJavaObject>("putExtra", intentClass.GetStatic<string>("EXTRA_STREAM"), uriObject);

            AndroidJavaObject chooser = intentClass.CallStatic<AndroidJavaObject>("createChooser", intentObject, "Share your high score");
            // The chooser lets the user pick which app receives the image.
            currentActivity.Call("startActivity", chooser);
        }

        private void OnBackButtonClick()
        {
            // With no page registered, back leaves for the home scene. Otherwise it clears the
            // page, destroys the scene and brings the overlay back, so the next SceneCreated runs
            // the whole flow again.
            if (bookPageId == -1)
            {
                Scene.Home.Load();
            }
            else
            {
                bookPageId = -1;

                SceneController.CurrentSceneController.DestroyScene();

                ShowButtons(false);
            }
        }
    }
}
