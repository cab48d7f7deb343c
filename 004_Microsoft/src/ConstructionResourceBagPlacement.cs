/*
 * Shows a networked count of resource bags by activating the first bagsVisible entries of
 * resourcesBags, deactivating the rest, and rebuilding the combined mesh. The server sets the
 * count in ServerSetBagsVisible and sends it with a timestep to the other peers. Those peers
 * accept it only from the host and only when its timestep is not older than the last one applied.
 * A newly active bag has its first child lifted into place by a coroutine, tracked per bag in
 * colliderFix so a later toggle can stop it and restore the child.
 */
using FMODUnity;
using HawkNetworking;
using MeshCombineStudio;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ConstructionResourceBagPlacement : HawkNetworkBehaviour, IProcessSceneChunkObjects
{
    private byte RPC_CLIENT_ON_BAGS_VISIBLE_CHANGED;

    [EventRef]
    [SerializeField]
    private string addedBagSound;

    [SerializeField]
    private GameObject[] resourcesBags;

    [SerializeField]
    private MeshCombiner meshCombiner;

    private ushort bagsVisible;
    private ulong lastChangedTimestep;

    /// <summary>
    /// Running lift animations keyed by bag, holding the coroutine and the child's original local
    /// position.
    /// </summary>
    private Dictionary<GameObject, ConstructionResourceBagPlacementColliderFix> colliderFix = new Dictionary<GameObject, ConstructionResourceBagPlacementColliderFix>();

    private static WaitForFixedUpdate staticFixedUpdate = new WaitForFixedUpdate();

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ON_BAGS_VISIBLE_CHANGED = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientOnBagsVisibleChanged));
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        OnBagsVisibleChanged();
    }

    private void OnBagsVisibleChanged()
    {
        if (resourcesBags != null)
        {
            for (int i = 0; i < resourcesBags.Length; i++)
            {
                var bag = resourcesBags[i];
                if (bag)
                {
                    // Bags are shown in array order: with 5 bags and bagsVisible 3, indexes 0 to 2
                    // are active and 3 and 4 inactive.
                    bool bActive = i < bagsVisible;
                    if (bActive != bag.activeSelf)
                    {
                        bag.SetActive(bActive);

                        // Only bags whose state changes are touched; an unfinished lift is stopped
                        // and its child put back at the stored local position before the entry is
                        // dropped.
                        if (colliderFix.TryGetValue(bag, out var bagColliderFix))
                        {
                            if (bagColliderFix.coroutine != null)
                            {
                                StopCoroutine(bagColliderFix.coroutine);
                            }
                            if (bag && bag.transform.childCount > 0)
                            {
                                bag.transform.GetChild(0).localPosition = bagColliderFix.colliderStartLocalPos;
                            }
                            colliderFix.Remove(bag);
                        }
                        // The start position is read before the coroutine moves the child, so it
                        // holds the placed position.
                        if (bActive && bag.transform.childCount > 0)
                        {
                            ConstructionResourceBagPlacementColliderFix fix = new ConstructionResourceBagPlacementColliderFix();
                            fix.colliderStartLocalPos = bag.transform.GetChild(0).transform.localPosition;
                            var coroutine = StartCoroutine(ColliderFixCoroutine(bag));
                            fix.coroutine = coroutine;
                            colliderFix.Add(resourcesBags[i], fix);
                        }
                    }
                }
            }
        }

        // The combined mesh is rebuilt after every pass, even when no bag changed.
        if (meshCombiner)
        {
            meshCombiner.CombineAll();
        }
    }

    /// <summary>
    /// Drops the bag's first child to one unit below its current world position and moves it back
    /// up over about one second, stepping on fixed updates, then removes its colliderFix entry.
    /// </summary>
    private IEnumerator ColliderFixCoroutine(GameObject gameObject)
    {
        Vector3 colliderPlacementTo = gameObject.transform.GetChild(0).position;
        Vector3 colliderPlacementFrom = colliderPlacementTo - Vector3.up;

        var collider = gameObject.transform.GetChild(0);
        collider.position = colliderPlacementFrom;

        float fixedTime = Time.time;
        float fixedTimeCurrent = 0f;

        while (fixedTimeCurrent <= 1.0f)
        {
            yield return staticFixedUpdate;
            fixedTimeCurrent = ((Time.fixedTime - fixedTime) / 1f);
            collider.position = Vector3.Lerp(colliderPlacementFrom, colliderPlacementTo, fixedTimeCurrent);
        }

        colliderFix.Remove(gameObject);
    }

    public void ServerSetBagsVisible(ushort bagsVisible)
    {
        if (this.bagsVisible != bagsVisible)
        {
            if (networkObject != null && networkObject.IsServer())
            {
                this.bagsVisible = bagsVisible;
                OnBagsVisibleChanged();

                // The server applied the count itself, so only other peers receive it, stamped
                // with the current network timestep.
                networkObject.SendRPC(RPC_CLIENT_ON_BAGS_VISIBLE_CHANGED, true, RPCRecievers.Others,
                    HawkNetworkManager.DefaultInstance.GetTimestep(), bagsVisible);
            }
        }
    }

    public int GetBagsVisible()
    {
        return bagsVisible;
    }

    private void ClientOnBagsVisibleChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        var timestep = reader.ReadUInt64();
        // Equal timesteps are accepted; an update older than the last applied one is ignored
        // without reading its count.
        if (timestep >= lastChangedTimestep)
        {
            lastChangedTimestep = timestep;
            var bagsVisibleFromServer = reader.ReadUInt16();

            if (bagsVisible != bagsVisibleFromServer)
            {
                // The added-bag sound plays only when the count grows, so removing bags is silent.
                if (bagsVisible < bagsVisibleFromServer &&
                    !string.IsNullOrEmpty (addedBagSound))
                {
                    RuntimeManager.PlayOneShot(addedBagSound, this.transform.position);
                }

                bagsVisible = bagsVisibleFromServer;

                OnBagsVisibleChanged();
            }
        }
    }

    public bool IsProcessSceneChunkObjectAllowed()
    {
        return false;
    }
}
