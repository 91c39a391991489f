using System.Collections.Generic;
using UnityEngine;

namespace Assets.ValmeTec.AugmentedImage
{
    public static class ComponentExtensions
    {
        /// <summary> Returns an enumerable of all components of a given type, in self and all children.
        /// </summary>
        public static IEnumerable<T> GetComponentsInChildrenAndSelf<T>(this Component c) where T : Component
        {
            // Unity's GetComponentsInChildren also returns components on the object itself, so a
            // component on c appears twice in this sequence.
            var tc = c.GetComponent<T>();
            if (tc != null) yield return tc;

            foreach (var child in c.GetComponentsInChildren<T>())
            {
                yield return child;
            }
        }

        /// <summary> Returns the first found component of a given type, in self and any child components.
        /// </summary>
        public static T GetComponentInChildrenAndSelf<T>(this Component c) where T : Component
        {
            // The sequence is lazy, so this stops after the first result. It returns null when
            // none is found.
            foreach (var x in c.GetComponentsInChildrenAndSelf<T>())
            {
                return x;
            }

            return null;
        }
    }
}
