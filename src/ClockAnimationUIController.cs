using UnityEngine;
using UnityEngine.UI;

public class ClockAnimationUIController : MonoBehaviour
{
    [Space] public Image Img_HandBig;
    public Image Img_HandSmall;

    private float _startTime;

    private void Start()
    {
        _startTime = Time.time;
    }

    /// <summary>
    /// Rotates both hands from 12 o'clock (90 degrees), clockwise, as elapsed time grows.
    /// </summary>
    private void Update()
    {
        var a = Time.time - _startTime;
        // The big hand turns a full circle every 10 seconds, the small one every 60.
        Img_HandBig.rectTransform.localRotation = Quaternion.Euler(0, 0, 90 - a * 360 / 10);
        Img_HandSmall.rectTransform.localRotation = Quaternion.Euler(0, 0, 90 - a * 360 / 60);
    }
}
