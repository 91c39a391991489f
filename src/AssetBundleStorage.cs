/*
 * Keeps downloaded books as asset bundle files under the app's persistent data folder, keyed by
 * book id, and shares a static cache of bundles already loaded. SaveBookById unloads any cached
 * bundle for the id and writes the raw bytes to a temp file. It then rewrites that file
 * uncompressed to the final path and deletes the temp file. LoadBookById returns the cached
 * bundle, or null when no file exists, or loads the file and caches it.
 * GetAssetBundlePrefabsScriptableObject reads the book descriptor from a loaded bundle.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Assets.ValmeTec.Web;
using UnityEngine;
using UnityEngine.Networking;

public class AssetBundleStorage
{
    /// <summary>
    /// Static and shared by all callers; an entry stays until SaveBookById replaces that id.
    /// </summary>
    public static Dictionary<int, AssetBundle> _bundleCache = new Dictionary<int, AssetBundle>();

    public static AssetBundleScriptableObject GetAssetBundlePrefabsScriptableObject(AssetBundle bundle)
    {
        // First throws when no asset name ends in "list.asset".
        var path = bundle.GetAllAssetNames().First(p => p.EndsWith("list.asset"));
        bundle.LoadAsset(path);
        return bundle.LoadAsset<AssetBundleScriptableObject>(path);
    }

    private static string GetTempPath(int id) => Application.persistentDataPath + "/temp_" + id + ".assetbundle";
    private static string GetPath(int id) => Application.persistentDataPath + "/" + id + ".assetbundle";

    public static async Task SaveBookById(int bookId, byte[] bytes)
    {
        if (_bundleCache.ContainsKey(bookId))
        {
            try
            {
                // The cached bundle must be unloaded before its file is deleted and rewritten;
                // passing true also unloads objects already loaded from it.
                _bundleCache[bookId].Unload(true);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }

            _bundleCache.Remove(bookId);
        }

        var tempPath = GetTempPath(bookId);
        var path = GetPath(bookId);
        if (File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }

        if (File.Exists(path))
        {
            File.Delete(path);
        }

        // The download is written to a temp file first because recompression needs a source path
        // separate from the target.
        using (FileStream file = File.OpenWrite(tempPath))
        {
            await file.WriteAsync(bytes, 0, bytes.Length);
        }

        // If this fails, the error is only logged and the temp file is still deleted, so the final
        // file may be missing and LoadBookById returns null for this id.
        var decompressTask = AssetBundle.RecompressAssetBundleAsync(tempPath, path, BuildCompression.Uncompressed);
        await decompressTask.Task();
        if (!decompressTask.success)
        {
            Debug.LogError(decompressTask.result);
        }

        File.Delete(tempPath);
    }

    public static async Task<AssetBundle> LoadBookById(int bookId)
    {
        if (_bundleCache.ContainsKey(bookId))
        {
            return _bundleCache[bookId];
        }

        var path = GetPath(bookId);
        if (File.Exists(path) == false)
        {
            return null;
        }

        var task = AssetBundle.LoadFromFileAsync(path);
        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
        // Adapts the operation's completion callback into an awaitable task.
        task.completed += p => tcs.SetResult(true);
        await tcs.Task;
        // Two overlapping calls for the same id can both reach here; the one that ends first is kept.
        if (_bundleCache.ContainsKey(bookId))
        {
            return _bundleCache[bookId];
        }

        _bundleCache.Add(bookId, task.assetBundle);

        return task.assetBundle;
    }
}
