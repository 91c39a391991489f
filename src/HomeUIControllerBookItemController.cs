/*
 * A home-screen tile for one book: it shows the cover image, and a click either opens the locally
 * stored bundle or downloads it. Click handling reads and writes the per-book version map in
 * MyPlayerPrefs.BookData. When the stored version is at least the server's apk_version and the
 * bundle loads, it reports ready. Otherwise it downloads the bundle, grows an overlay in step with
 * progress, saves the bundle through AssetBundleStorage and records the new version.
 * StatusChangedEvent fires at the start and at the end of these paths so listeners can read
 * Downloading and Book.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Assets.ValmeTec;
using Assets.ValmeTec.Web;
using Assets.ValmeTec.Web.DataTypes;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

public class HomeUIControllerBookItemController : MonoBehaviour
{
    public RawImage Img_Image;
    public Button Btn_Button;
    public RectTransform Rect_Overlay;
    [HideInInspector] public BookUserResponse.BookUser Book;
    public bool Downloading;

    public event UnityAction<HomeUIControllerBookItemController> StatusChangedEvent;

    /// <summary>
    /// ContinueWith runs on the default task scheduler, possibly off Unity's main thread, so UI
    /// work is queued here and drained on the main thread in Update.
    /// </summary>
    readonly ConcurrentQueue<Action> _actions = new ConcurrentQueue<Action>();

    /// <summary>
    /// The overlay's height is taken from the parent's rect, not this object's.
    /// </summary>
    private RectTransform rectTransform => (RectTransform)transform.parent;

    private void Update()
    {
        while (_actions.TryDequeue(out var action))
        {
            action.Invoke();
        }
    }


    /// <summary>
    /// Stores the book, names the object after it and wires the click handler. It then starts the
    /// cover download, whose result is applied later by Update.
    /// </summary>
    public void Init(BookUserResponse.BookUser book)
    {
        Book = book;
        transform.name = book.name;
        Btn_Button.onClick.AddListener(OnClick);
        Img_Image.texture = null;
        Api.DownloadImage(this, Book.cover_image_url).ContinueWith(req =>
        {
            _actions.Enqueue(() =>
            {
                var result = req.Result;
                if (result == null)
                {
                    return;
                }

                Img_Image.texture = result;
            });
        });
    }

    public async void OnClick()
    {
        if (Downloading)
        {
            return;
        }

        Downloading = true;

        var books = MyPlayerPrefs.BookData.Get()?.BookVersions;
        // Stays 0 when no version map exists or the id is absent, so a book with apk_version above
        // 0 downloads.
        var ver = 0;
        if (books != null)
        {
            books.TryGetValue(Book.book_id, out ver);
        }

        // For example, stored 3 and apk_version 3 tries the local bundle; stored 2 goes straight
        // to download.
        if (ver >= Book.apk_version)
        {
            var b = await AssetBundleStorage.LoadBookById(Book.book_id);
            if (b != null)
            {
                if (Rect_Overlay)
                {
                    Destroy(Rect_Overlay.gameObject);
                }

                Downloading = false;
                StatusChangedEvent?.Invoke(this);
                return;
            }
        }

        // Fired while Downloading is true, so listeners see that the download is starting.
        StatusChangedEvent?.Invoke(this);


        var url = Book.apk;
        var download = Api.DownloadAssetBundle(this, url);

        while (download.UnityWebRequest.isDone == false)
        {
            var progress = download.UnityWebRequest.downloadProgress;
            var rect = rectTransform.rect;
            // Moves 20% of the remaining distance each frame toward the target height. With a
            // parent height of 200 and progress 0.5, the target is -100, so an overlay at 0
            // becomes -20.
            var a = Mathf.Lerp(Rect_Overlay.sizeDelta.y, -rect.height * progress, 0.2f);
            Rect_Overlay.sizeDelta = new Vector2(0, a);
            // 1000 / 60 is integer division, giving a 16 ms wait, roughly once per frame at 60
            // fps.
            await Task.Delay(1000 / 60);
        }

        if (download.UnityWebRequest.error != null)
        {
            Debug.LogWarning("HTTP Error: " + download.UnityWebRequest.error + "\n" + url);
            Downloading = false;
            return;
        }

        Destroy(Rect_Overlay.gameObject);
        var bytes = download.DownloadHandlerBuffer.data;
        await AssetBundleStorage.SaveBookById(Book.book_id, bytes);
        // The version is recorded only after the bundle has been saved.
        MyPlayerPrefs.BookData.Modify(p => p.BookVersions[Book.book_id] = Book.apk_version);
        Downloading = false;
        StatusChangedEvent?.Invoke(this);
    }
}
