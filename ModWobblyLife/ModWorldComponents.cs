using System;
using ModWobblyLife.Network;
using UnityEngine;

namespace ModWobblyLife
{
    /// <summary>
    /// Gives a mod object a surface (the sound and feel of walking on it); the game adds its own
    /// surface component on Awake.
    /// </summary>
    public class ModSurfaceMaterial : MonoBehaviour
    {
        public static event Action<ModSurfaceMaterial> onPrepare;

        [SerializeField]
        private WobblySurface surface;

        private void Awake()
        {
            onPrepare?.Invoke(this);
        }

        public WobblySurface GetSurface()
        {
            return surface;
        }
    }

    /// <summary>
    /// A moving platform; the game adds its platform on Awake, which adds GetVelocity to its own.
    /// </summary>
    public class ModPlatform : MonoBehaviour
    {
        public static event Action<ModPlatform> onPrepare;

        [NonSerialized]
        private Platform platform;

        private void Awake()
        {
            onPrepare?.Invoke(this);
        }

        public void AssignPlatform(Platform platform)
        {
            this.platform = platform;
        }

        public virtual Vector3 GetVelocity()
        {
            return Vector3.zero;
        }

        public virtual bool IsPropsSpeedOverridden()
        {
            return false;
        }
    }

    /// <summary>
    /// Becomes a physics prop that players can pick up.
    /// </summary>
    public class ModDynamicObject : ModNetworkBehaviour
    {
    }

    /// <summary>
    /// Becomes a wardrobe that offers every piece of clothing, or only the unlocked ones.
    /// </summary>
    public class ModWardrobe : ModNetworkBehaviour
    {
        [SerializeField]
        private bool bShowOnlyUnlockedClothes;

        public bool IsShowOnlyUnlockedClothes()
        {
            return bShowOnlyUnlockedClothes;
        }
    }
}
