/*
 * Empty marker: meshes under this component receive the shared coloring material.
 */
using static AssetBundleScriptableObject;
using easyar;
using UnityEngine;

namespace Assets.ValmeTec.AugmentedImage
{
    public class Coloring3DTarget : MonoBehaviour { }
}
