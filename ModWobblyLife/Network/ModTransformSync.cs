using System;
using UnityEngine;

namespace ModWobblyLife.Network
{
    [Serializable]
    public struct ModTransformSettings
    {
        public bool bSyncPosition;
        public bool bSyncRotation;
        public bool bSyncScale;
    }

    [Serializable]
    public class ModTransformSyncSetting
    {
        public ModTransformSettings settings;
    }

    [Serializable]
    public class ModExtTransformSyncSetting
    {
        public Transform transform;
        /// <summary>
        /// This is created up front so an entry added from code has settings rather than null.
        /// </summary>
        public ModTransformSyncSetting syncSettings = new ModTransformSyncSetting();
    }

    /// <summary>
    /// Asks the game to sync this object's transform, and any extra transforms, over the network.
    /// Needs a ModNetworkBehaviour on the same object.
    /// </summary>
    [DisallowMultipleComponent]
    public class ModTransformSync : MonoBehaviour
    {
        /// <summary>
        /// Static: subscribers hear about every instance as it wakes. An instance that woke before
        /// a handler was added is not reported to it.
        /// </summary>
        public static event Action<ModTransformSync> onPrepare;

        [SerializeField]
        private NetworkCrusherCompression rotationCompression = NetworkCrusherCompression.HighCompression;

        [SerializeField]
        private bool bUseChildTransformPositionCompression = true;

        /// <summary>
        /// Defaults to Low unless the inspector sets another value.
        /// </summary>
        [SerializeField]
        private NetworkPriory networkPriory = NetworkPriory.Low;

        [SerializeField]
        private ModTransformSyncSetting mainTransformSyncSetting = new ModTransformSyncSetting();

        /// <summary>
        /// Starts empty rather than null, so code can loop over it without a check.
        /// </summary>
        [SerializeField]
        private ModExtTransformSyncSetting[] externalTransformsToSync = new ModExtTransformSyncSetting[0];

        private void Awake()
        {
            // This runs in Awake, so a handler sees the object before its first Start.
            onPrepare?.Invoke(this);
        }

        public NetworkCrusherCompression GetRotationCompression()
        {
            return rotationCompression;
        }

        public bool IsUseChildTransformPositionCompression()
        {
            return bUseChildTransformPositionCompression;
        }

        public NetworkPriory GetNetworkPriory()
        {
            return networkPriory;
        }

        public ModTransformSyncSetting GetMainTransformSyncSetting()
        {
            return mainTransformSyncSetting;
        }

        public ModExtTransformSyncSetting[] GetExternalTransformsToSync()
        {
            return externalTransformsToSync;
        }
    }
}
