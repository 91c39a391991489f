/*
 * Quits the app ShutdownTimeMinutes after Start; when OnlyDevBuild is set, only development builds
 * quit.
 */
using UnityEngine;

public class Shutdown : MonoBehaviour
{
    public float ShutdownTimeMinutes = 5;
    public bool OnlyDevBuild = true;

    void Start()
    {
        Invoke(nameof(Quit), ShutdownTimeMinutes * 60);
    }

    void Quit()
    {
        if (OnlyDevBuild && Debug.isDebugBuild == false)
        {
            return;
        }
        Application.Quit();
    }
}
