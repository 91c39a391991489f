/*
 * Adds no behaviour: the component's only method, Start, is empty.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.ValmeTec.UIControllers
{
    public class AboutUIController : MonoBehaviour
    {
        private void Start()
        {
        }
    }
}
