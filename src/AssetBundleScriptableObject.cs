/*
 * Serialized book descriptor found in an asset bundle: book id and name, plus page prefabs with
 * their text assets.
 */
using UnityEngine;

public class AssetBundleScriptableObject : ScriptableObject
{
    public int BookId;
    public string BookName;
    public PrefabDescription[] PagesPrefabs;


    [System.Serializable]
    public class PrefabDescription
    {
        public string Name;
        public int Id;
        public GameObject Prefab;
        public TextAsset[] ETDs;
    }
}
