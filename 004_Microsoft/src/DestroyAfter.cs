/*
 * Schedules this networked object's removal once network setup has posted. On the server only,
 * after the set number of seconds, it either vanishes and destroys the object through the vanish
 * system or calls the network destroy directly. Clients do nothing.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent, RequireComponent(typeof(HawkNetworkBehaviour))]
public class DestroyAfter : MonoBehaviour
{
    [SerializeField] private float seconds = 1.0f;
    [SerializeField] private bool bUseVanishSystem = true;

    private void Awake()
    {
        HawkNetworkBehaviour networkBehaviour = GetComponent<HawkNetworkBehaviour>();
        if (networkBehaviour)
            networkBehaviour.networkPost.AddCallback(NetworkPost);
    }

    private void NetworkPost(HawkNetworkObject networkObject)
    {
        if (networkObject.IsServer())
        {
            if (bUseVanishSystem)
                VanishComponent.VanishAndDestroy(this.gameObject, seconds);
            else
                networkObject.Destroy(seconds);
        }
    }
}
