/*
 * Replaces an intact door with a separate breakable-parts object when it is exploded. The server
 * spawns the parts at the door's pose and sends the parts' network ID to all receivers. It then
 * schedules the door's network destruction after two seconds and passes the explosion on to the
 * parts. Each receiver waits until the parts object exists, then repositions this door's child
 * rigidbodies using the parts' transform, plays the crack sound and hides the door.
 */
using HawkNetworking;
using ModWobblyLife;
using FMODUnity;
using UnityEngine;

public class PuzzleStoneDoorBreakable : HawkNetworkBehaviour, IExplode
{
    [SerializeField]
    private PuzzleStoneDoorBreakableParts partsPrefab;

    [SerializeField]
    [EventRef]
    private string crackSound = "event:/Objects/Temple/Objects_TempleDoorCrack";

    /// <summary>
    /// Set only after the parts have spawned; from then on further explosions are ignored.
    /// </summary>
    bool bExplode;
    byte RPC_CLIENT_REPLACE;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_REPLACE = networkObject.RegisterRPC(ClientReplace);
    }

    public void Explode(ModWobblyLife.ExplodeData data)
    {
        if(bExplode)
        {
            return;
        }

        // Only the server spawns parts; on clients Explode has no effect.
        if(networkObject != null && networkObject.IsServer() && partsPrefab)
        {
            NetworkPrefab.SpawnNetworkPrefab(partsPrefab.gameObject, (HawkNetworkBehaviour parts) =>
            {
                if (parts)
                {
                    PuzzleStoneDoorBreakableParts puzzleStoneDoorBreakablePart = parts as PuzzleStoneDoorBreakableParts;

                    if(puzzleStoneDoorBreakablePart)
                    {
                        bExplode = true;

                        networkObject.SendRPC(RPC_CLIENT_REPLACE, RPCRecievers.All, parts.networkObject.GetNetworkID());

                        networkObject.Destroy(2f);

                        puzzleStoneDoorBreakablePart.Explode(data);
                    }
                }
            }, transform.position, transform.rotation, null, true, true, false, true);
        }
    }

    void ClientReplace(HawkNetReader reader, HawkRPCInfo info)
    {
        uint partsNetworkID = reader.ReadUInt32();

        Vector3 startPosition = transform.position;

        // The parts object may not exist locally yet when the RPC arrives, so the work runs once
        // it becomes available.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(partsNetworkID, (PuzzleStoneDoorBreakableParts parts) =>
        {
            Rigidbody[] partRigidbodies = GetComponentsInChildren<Rigidbody>();

            for(int i = 0; i < partRigidbodies.Length; i++)
            {
                Vector3 relativePosition = parts.transform.InverseTransformVector(partRigidbodies[i].position);

                partRigidbodies[i].position = startPosition + relativePosition;
            }

            if (!string.IsNullOrEmpty(crackSound))
            {
                RuntimeManager.PlayOneShot(crackSound, transform.position);
            }

            // The door is hidden rather than destroyed; the server's delayed Destroy removes it.
            gameObject.SetActive(false);
        }));
    }
}
