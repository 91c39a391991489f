using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Marks a UI element with the kind of component it stands for; Auto leaves the choice open.
/// </summary>
public class AutoPropertyAttribute : MonoBehaviour
{
    public enum ElmType
    {
        Auto,
        InputField,
        Slider,
        Image,
        RawImage,
        Button,
        Toggle,
        Text,
        RectTransform,
    }

    public ElmType ElementType;
}
