using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HawkNetworking
{
    public partial class HawkNetworkObject
    {
        /// <summary>
        /// True for an existing network object, as the game tests one in conditions.
        /// </summary>
        public static implicit operator bool(HawkNetworkObject networkObject)
        {
            return !(networkObject is null);
        }

        /// <summary>
        /// Local part of a network destroy, on the server and on each client: tells onDestroy,
        /// then removes the GameObject (released when Addressables made it, destroyed otherwise).
        /// </summary>
        void Destroy_Internal()
        {
            bDestroyed = true;
            onDestroy?.Invoke(this);

            if (networkBehaviour)
            {
                GameObject gameObject = networkBehaviour.gameObject;
                if (Addressables.ReleaseInstance(gameObject) == false)
                {
                    Object.Destroy(gameObject);
                }
            }
        }
    }
}
