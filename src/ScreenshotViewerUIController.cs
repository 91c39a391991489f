/*
 * Shows one user screenshot passed in as the current scene's data, with delete, save, share and
 * back buttons. Start downloads the image and sets the aspect ratio before wiring save and share,
 * since both encode _texture. On Android, saving encodes the texture to JPEG, decodes it to a
 * Bitmap, inserts it into the device gallery and shows a toast. Sharing inserts it the same way,
 * then sends the returned content URI through an ACTION_SEND chooser. Tapping the image shows or
 * hides the control panel.
 */
using System;
using Assets.ValmeTec;
using Assets.ValmeTec.Web;
using Assets.ValmeTec.Web.DataTypes;
using UnityEngine;
using UnityEngine.UI;

public class ScreenshotViewerUIController : MonoBehaviour
{
    [Space] public RawImage Img_Main;
    public Button Btn_Image;
    public Image Rect_Controls;
    public Button Btn_Delete;
    public Button Btn_Download;
    public Button Btn_Share;
    public Button Btn_Back;

    private UserScreenshotsResponse.Screenshots_Screenshot _screenshotItem;
    private Texture2D _texture;

    async void Start()
    {
        Img_Main.texture = null;
        // Null when there is no current scene or its data is of another type; then only the image
        // toggle is wired.
        _screenshotItem = Scene.CurrentScene?.Data as UserScreenshotsResponse.Screenshots_Screenshot;
        Btn_Image.onClick.AddListener(BgImageOnClick);
        if (_screenshotItem == null)
        {
            return;
        }

        Btn_Delete.onClick.AddListener(BtnDeleteOnClick);
        Btn_Back.onClick.AddListener(BtnBackOnClick);

        _texture = await Api.DownloadImage(this, _screenshotItem.image_url);
        // The cast avoids integer division; a 1080 by 1920 image gives 0.5625.
        Img_Main.GetComponent<AspectRatioFitter>().aspectRatio = (float)_texture.width / _texture.height;
        Img_Main.texture = _texture;
        // Saving and sharing wait for the image they encode.
        Btn_Download.onClick.AddListener(BtnDownloadOnClick);
        Btn_Share.onClick.AddListener(BtnShareOnClick);
    }

    private void BtnBackOnClick()
    {
        Scene.Home.Load();
    }

    private async void BtnDeleteOnClick()
    {
        await Api.Screenshot_Destroy(this, _screenshotItem.id);
        Scene.Home.Load();
    }

    private void BtnDownloadOnClick()
    {
        // Reaches the running Android activity through JNI, which is needed for the content
        // resolver and the UI thread.
        AndroidJavaObject currentActivity =
            new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity");
        // The JPEG bytes are turned back into an Android Bitmap because insertImage takes a
        // Bitmap.
        var bytes = _texture.EncodeToJPG();
        var bitmap = new AndroidJavaClass("android.graphics.BitmapFactory")
            .CallStatic<AndroidJavaObject>("decodeByteArray", bytes, 0, bytes.Length);
        // Range with int arguments excludes its maximum, so the number runs from 10000 to 99998
        // and names can repeat.
        var title = "Screenshot_" + UnityEngine.Random.Range(10000, 99999) + ".jpg";
        new AndroidJavaClass("android.provider.MediaStore$Images$Media")
            .CallStatic<AndroidJavaObject>("insertImage",
                currentActivity.Call<AndroidJavaObject>("getContentResolver"),
                bitmap,
                new AndroidJavaObject("java.lang.String", title),
                new AndroidJavaObject("java.lang.String", "ValmeTec Screenshot"));

        AndroidJavaClass toastClass = new AndroidJavaClass("android.widget.Toast");
        // Android toasts must be created on the UI thread; duration 0 is Toast.LENGTH_SHORT.
        currentActivity.Call("runOnUiThread", new AndroidJavaRunnable(() =>
        {
            toastClass.CallStatic<AndroidJavaObject>("makeText", currentActivity,
                new AndroidJavaObject("java.lang.String", "Image saved: " + title), 0).Call("show");
        }));
    }


    private void BtnShareOnClick()
    {
        AndroidJavaObject currentActivity =
            new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity");
        var bytes = _texture.EncodeToJPG();
        var bitmap = new AndroidJavaClass("android.graphics.BitmapFactory")
            .CallStatic<AndroidJavaObject>("decodeByteArray", bytes, 0, bytes.Length);
        var title = "Screenshot_" + UnityEngine.Random.Range(10000, 99999) + ".jpg";

        // insertImage returns the new image's content URI as a string, which is parsed into a Uri
        // for the share intent.
        var imageContent = new AndroidJavaClass("android.provider.MediaStore$Images$Media")
            .CallStatic<AndroidJavaObject>("insertImage",
                currentActivity.Call<AndroidJavaObject>("getContentResolver"),
                bitmap,
                new AndroidJavaObject("java.lang.String", title),
                new AndroidJavaObject("java.lang.String", "ValmeTec Screenshot"));

        var uriClass = new AndroidJavaClass("android.net.Uri");
        var uriObject = uriClass.CallStatic<AndroidJavaObject>("parse", imageContent);

        var intentClass = new AndroidJavaClass("android.content.Intent");
        AndroidJavaObject intentObject = new AndroidJavaObject("android.content.Intent");
        intentObject.Call<AndroidJavaObject>("setAction", intentClass.GetStatic<string>("ACTION_SEND"));
        intentObject.Call<AndroidJavaObject>("setType", "image/jpg");
        // EXTRA_STREAM carries the image URI to the receiving app.
        intentObject.Call<AndroidJavaObject>("putExtra", intentClass.GetStatic<string>("EXTRA_STREAM"), uriObject);
        // The chooser lets the user pick the target app.
        AndroidJavaObject chooser = intentClass.CallStatic<AndroidJavaObject>("createChooser", intentObject,
            "Share your high score");
        currentActivity.Call("startActivity", chooser);
    }

    private void BgImageOnClick()
    {
        // Flips the controls' own active state on each tap.
        Rect_Controls.gameObject.SetActive(Rect_Controls.gameObject.activeSelf == false);
    }
}
