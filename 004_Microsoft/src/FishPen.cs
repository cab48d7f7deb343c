/*
 * Shows deposited fish in a fixed set of display slots that are reused in turn. ServerSpawnFish
 * picks the next slot, sends the slot index, fish area ID and catchable index to the other peers,
 * and spawns the fish locally. Clients resolve those IDs through FishingSystem and call the same
 * SpawnFish_Internal.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

public class FishPen : HawkNetworkBehaviour
{
    #region RPCS

    private byte RPC_CLIENT_SPAWN_FISH;

    #endregion

    [SerializeField]
    private FishPenFish[] fishParents;

    private GameObject[] spawnedFishes;

    /// <summary>
    /// Next slot to fill. With 3 slots, the fourth fish goes back into slot 0 and replaces the fish
    /// there.
    /// </summary>
    private int spawnedFishIndex;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SPAWN_FISH = networkObject.RegisterRPC(ClientSpawnFish);
    }

    public void ServerSpawnFish(FishAreaScriptableObject fishAreaScriptableObject, FishCatchableScriptableObject fishCatchableScriptableObject)
    {
        if (fishParents == null || fishParents.Length == 0)
            return;

        if (networkObject == null || !networkObject.IsServer())
            return;

        if (spawnedFishIndex >= fishParents.Length)
        {
            spawnedFishIndex = 0;
        }

        networkObject.SendRPC(RPC_CLIENT_SPAWN_FISH, RPCRecievers.Others, (byte)spawnedFishIndex, fishAreaScriptableObject.GetUniqueID(), (sbyte)fishAreaScriptableObject.GetFishCatchableIndex(fishCatchableScriptableObject));

        SpawnFish_Internal(spawnedFishIndex, fishAreaScriptableObject, fishCatchableScriptableObject);

        spawnedFishIndex++;
    }

    private void SpawnFish_Internal(int spawnIndex, FishAreaScriptableObject fishAreaScriptableObject, FishCatchableScriptableObject fishCatchableScriptableObject)
    {
        if (spawnedFishes == null)
        {
            // Allocated on the first spawn, with one entry per slot.
            spawnedFishes = new GameObject[fishParents.Length];
        }
        
        if (spawnIndex >= 0 && spawnIndex < spawnedFishes.Length)
        {
            if (fishCatchableScriptableObject && fishParents[spawnIndex].parent)
            {
                // Instantiation is asynchronous, so the old fish in the slot is removed only once
                // the new one has loaded. A failed load leaves the old fish in place.
                fishCatchableScriptableObject.GetStaticPrefab().InstantiateAsync(fishParents[spawnIndex].parent, true).Completed += x =>
                {
                    if (x.Status == AsyncOperationStatus.Succeeded)
                    {
                        if (spawnedFishes[spawnIndex])
                        {
                            AddressablesHelper.DestroyRelease(spawnedFishes[spawnIndex]);
                        }

                        spawnedFishes[spawnIndex] = x.Result;
                        // The new fish sits at the origin of the slot's parent.
                        x.Result.transform.localPosition = Vector3.zero;
                        x.Result.transform.localRotation = Quaternion.identity;

                        if (fishParents[spawnIndex].animator)
                        {
                            fishParents[spawnIndex].animator.enabled = true;
                        }
                    }
                };
            }
        }

    }

    #region RPCS

    private void ClientSpawnFish(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only the host's spawn messages are applied.
        if (!info.sender.IsHost)
            return;

        byte spawnIndex = reader.ReadByte();

        // Values are read in the order ServerSpawnFish wrote them: slot, then area ID, then
        // catchable index.
        uint fishAreaID = reader.ReadUInt32();
        FishAreaScriptableObject fishAreaScriptableObject = UnitySingleton<FishingSystem>.Instance.GetFishAreaByUniqueID(fishAreaID);

        // An unknown area stops here, and no fish is spawned.
        if (fishAreaScriptableObject)
        {
            byte catchableID = reader.ReadByte();
            FishCatchableScriptableObject fishCatchableScriptableObject = fishAreaScriptableObject.GetFishCatchableByIndex(catchableID);

            if (fishCatchableScriptableObject)
            {
                SpawnFish_Internal(spawnIndex, fishAreaScriptableObject, fishCatchableScriptableObject);
            }
        }
    }

    #endregion
}
