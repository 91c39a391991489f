/*
 * A test scene that lists the user's books as buttons and, for a chosen book, lists its pages by
 * AR image key. A page button loads the book's bundle, finds the prefab whose Name matches the key
 * and places a scaled copy in a rotating container. It also gives every coloring target the shared
 * coloring material. A book without a stored bundle is downloaded first. The _downloading flag,
 * set only inside DownloadBook, blocks navigation and page loading until the save ends. While it
 * is set, Update shows progress from _unityWebRequest.
 */
using System.Linq;
using System.Threading.Tasks;
using Assets.ValmeTec.AugmentedImage;
using Assets.ValmeTec.Web;
using Assets.ValmeTec.Web.DataTypes;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SceneTester : MonoBehaviour
{

    public GameObject InstanceContainer;

    public GameObject ButtonPrefab;
    public Material ColoringMaterial;

    BookUserResponse _bookUserResponse;

    private bool _downloading;

    [Space]
    public Button Btn_Back_1;
    public Button Btn_Back_2;
    public Image Rect_BooksPanel;
    public Text Txt_Loading;

    private UnityWebRequest _unityWebRequest;


    private async void Start()
    {
        // The template is moved to the scene root and hidden; each clone is made active only after
        // its text, parent and listener are set.
        ButtonPrefab.transform.SetParent(null, false);
        ButtonPrefab.SetActive(false);
        Btn_Back_1.onClick.AddListener(() =>
        {
            if (_downloading)
            {
                return;
            }

            Assets.ValmeTec.Scene.Home.Load();
        });

        Btn_Back_2.onClick.AddListener(() =>
        {
            if (_downloading)
            {
                return;
            }

            DrawBooks();
        });

        Txt_Loading.gameObject.SetActive(false);

        _bookUserResponse = await Api.User_GetAllBooks(this);
        DrawBooks();
    }

    private void Update()
    {
        // Turns the displayed model 20 degrees per second around the vertical axis.
        InstanceContainer.transform.localEulerAngles = new Vector3(0, Time.time * 20, 0);


        if (_downloading == false)
        {
            return;
        }

        // Progress runs from 0 to 1, so 0.456 shows as "46%".
        Txt_Loading.text = Mathf.Round(_unityWebRequest.downloadProgress * 100) + "%";

        // Once the request is done, the text stays "Unpacking" while SaveBookById writes and
        // recompresses the bundle.
        if (_unityWebRequest.isDone)
        {
            Txt_Loading.text = "Unpacking";
        }
    }


    void ClearChildren(Component obj)
    {
        // The children are copied to an array first so that destroying them does not change the
        // collection while it is enumerated.
        foreach (var item in obj.transform.Cast<Transform>().ToArray())
        {
            Destroy(item.gameObject);
        }
    }

    private void DrawBooks()
    {
        if (_downloading)
        {
            return;
        }

        ClearChildren(Rect_BooksPanel);
        Btn_Back_1.gameObject.SetActive(true);
        Btn_Back_2.gameObject.SetActive(false);
        foreach (var item in _bookUserResponse.data)
        {
            var button = Instantiate(ButtonPrefab);
            button.GetComponentInChildren<Text>().text = item.name;
            button.transform.SetParent(Rect_BooksPanel.transform, false);
            button.GetComponent<Button>().onClick.AddListener(async () =>
            {
                if (_downloading)
                {
                    return;
                }

                // The page list is drawn before checking for the bundle, so a download starts with
                // the pages already shown.
                DrawPages(item);

                var bundle = await AssetBundleStorage.LoadBookById(item.id);
                if (bundle == null)
                {
                    DownloadBook(item.id, item.apk);
                }
            });
            button.SetActive(true);
        }
    }


    private void DrawPages(BookUserResponse.BookUser book)
    {
        if (_downloading)
        {
            return;
        }

        ClearChildren(Rect_BooksPanel);
        Btn_Back_1.gameObject.SetActive(false);
        Btn_Back_2.gameObject.SetActive(true);

        foreach (var item in book.pages)
        {
            GameObject button = Instantiate(ButtonPrefab);
            button.GetComponent<Button>().onClick.AddListener(async () =>
            {
                if (_downloading)
                {
                    return;
                }

                ClearChildren(InstanceContainer.transform);

                var bundle = await AssetBundleStorage.LoadBookById(book.id);
                // Throws if the bundle is null, as happens when the download or recompression
                // failed.
                var array = AssetBundleStorage.GetAssetBundlePrefabsScriptableObject(bundle).PagesPrefabs;
                // First throws when no prefab Name equals the page's ar_image_key.
                var page = array.First(p => p.Name == item.ar_image_key).Prefab;

                var instance = Instantiate(page);

                // Lights inside the prefab would keep their world range after this shrink, so each
                // gets a LightScaler.
                var scale = .17f;
                instance.transform.localScale = Vector3.one * scale;
                foreach (var l in instance.GetComponentsInChildren<Light>())
                {
                    l.gameObject.AddComponent<LightScaler>();
                }

                instance.transform.SetParent(InstanceContainer.transform, false);

                foreach (var target in instance.GetComponentsInChildren<Coloring3DTarget>())
                {
                    foreach (var r in target.GetComponentsInChildren<MeshRenderer>())
                    {
                        // Every mesh under a coloring target, skinned or not, is given the same
                        // shared coloring material.
                        r.sharedMaterial = ColoringMaterial;
                    }

                    foreach (var r in target.GetComponentsInChildren<SkinnedMeshRenderer>())
                    {
                        r.sharedMaterial = ColoringMaterial;
                    }
                }
            });
            button.GetComponentInChildren<Text>().text = item.ar_image_key;
            button.transform.SetParent(Rect_BooksPanel.transform, false);
            button.SetActive(true);
        }
    }

    /// <summary>
    /// Keeps a light's range in proportion to its world scale. For example, a starting range of 10
    /// under a lossy x scale of 0.17 becomes 1.7.
    /// </summary>
    private class LightScaler : MonoBehaviour
    {
        private Light _light;
        private float _startRange;

        void Start()
        {
            _light = GetComponent<Light>();
            _startRange = _light.range;
        }

        void Update()
        {
            _light.range = _startRange * transform.lossyScale.x;
        }
    }

    /// <summary>
    /// Sets the flag and request fields Update reads, then waits for the download and the save.
    /// </summary>
    async void DownloadBook(int id, string apk)
    {
        var download = Api.DownloadAssetBundle(this, apk);
        _unityWebRequest = download.UnityWebRequest;
        _downloading = true;
        Txt_Loading.text = "";
        Txt_Loading.gameObject.SetActive(true);
        try
        {
            await download.Task;
            await AssetBundleStorage.SaveBookById(id, download.DownloadHandlerBuffer.data);
        }
        finally
        {
            _unityWebRequest = null;
            _downloading = false;
            Txt_Loading.gameObject.SetActive(false);
        }
    }
}
