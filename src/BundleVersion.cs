using UnityEngine;

/// <summary>
/// Holds a single integer version number as an asset.
/// </summary>
public class BundleVersion : ScriptableObject
{
    public int Value;
}
