using UnityEngine;

namespace ModWobblyLife
{
    /// <summary>
    /// A mod-facing component that stands beside one of the game's components and forwards to it.
    /// </summary>
    public abstract class ModComponentLink<T> : MonoBehaviour where T : Component
    {
        protected T linked;

        internal void Link(T linked)
        {
            this.linked = linked;
        }
    }

    internal static class ModComponentLink
    {
        /// <summary>
        /// The mod component beside the game's one, added on first use; null when the game's
        /// component is missing.
        /// </summary>
        internal static TMod Get<TMod, T>(T linked) where TMod : ModComponentLink<T> where T : Component
        {
            if (!linked)
            {
                return null;
            }

            TMod modComponent = linked.GetComponent<TMod>();
            if (!modComponent)
            {
                modComponent = linked.gameObject.AddComponent<TMod>();
                modComponent.Link(linked);
            }
            return modComponent;
        }
    }
}
