/*
 * Replaces a static golf statue with a spawned dynamic copy when a golf club hits it. Replace runs
 * once and spawns dynamicObjectPrefab at the statue's position and rotation. In the spawn
 * callback, it sends the new object's network ID to all peers, hides the statue with sound and
 * particles, and destroys this object one second later. Clients wait until the spawned object
 * exists on their side before hiding the statue, so the statue stays visible until its replacement
 * can be found.
 */
using UnityEngine;
using FMODUnity;
using HawkNetworking;

public class GolfStatueBall : HawkNetworkBehaviour
{
    [SerializeField]
    private GameObject dynamicObjectPrefab;
    
    [SerializeField, EventRef]
    private string replaceSound;

    [SerializeField]
    private BaseParticle particlePrefab;

    private byte RPC_CLIENT_REPLACE;

    /// <summary>
    /// Set before spawning, so later club hits do nothing, even when dynamicObjectPrefab is missing
    /// and no spawn takes place.
    /// </summary>
    private bool bReplaced = false;
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_REPLACE = networkObject.RegisterRPC(ClientReplace);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (networkObject == null)
        {
            return;
        }
        
        var golfClub = collision.collider.GetComponentElseParent<GolfClub>();
        if (!golfClub)
        {
            return;
        }

        Replace();
    }

    private void Replace()
    {
        if (bReplaced)
        {
            return;
        }

        bReplaced = true;
        
        if (dynamicObjectPrefab)
        {
            NetworkPrefab.SpawnNetworkPrefab(dynamicObjectPrefab, (networkBehaviour) =>
            {
                if (networkBehaviour)
                {
                    uint networkId = networkBehaviour.networkObject.GetNetworkID();
                    
                    networkObject.SendRPC(RPC_CLIENT_REPLACE, RPCRecievers.All, networkId);
                    OnReplace();
                    
                    // OnReplace has already hidden the statue; the networked object itself is
                    // removed one second later.
                    networkObject.Destroy(1f);
                }
            }, transform.position, transform.rotation);
        }
    }

    private void OnReplace()
    {
        gameObject.SetActive(false);

        if (!string.IsNullOrEmpty(replaceSound))
        {
            RuntimeManager.PlayOneShot(replaceSound, transform.position);
        }

        if (particlePrefab)
        {
            ParticleManager.Instance.PopPlayPush(particlePrefab, transform.position, transform.rotation);
        }
    }

    private void ClientReplace(HawkNetReader reader, HawkRPCInfo info)
    {
        var networkId = reader.ReadUInt32();
        // The callback ignores the behaviour it receives. It only delays OnReplace until networkId
        // resolves locally.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkId, (networkBehaviour) =>
        {
            OnReplace();
        }));
    }
}
