/*
 * Trades objects thrown into a trigger for newly spawned ones. An entering DynamicObject is
 * accepted if its asset GUID is in the accepted list, or else if it carries a money bag of an
 * allowed money type, where fish must also pass the fishing-fish check. The spawn entries are then
 * tried in order; the first one that spawns causes the input to vanish and be destroyed, and an
 * RPC to everyone plays the exchange sound, which clients accept only from the host.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine.AddressableAssets;
using UnityEngine;

//Gets a random object from a list of objects to spawn in.
[System.Serializable]
class DynamicObjectForDynamicObjectTraderData
{
    //The chance to spawn this object when exchanging the object
    [Range(0, 1)]
    [SerializeField]
    float spawnChance = 1f;

    [SerializeField]
    AssetReference dynamicObjectPrefab = null;
    [SerializeField]
    Transform spawnTransform = null;

    //Return true if spawned
    public bool Spawn(System.Action<HawkNetworkBehaviour> onSpawned)
    {
        // A chance of 0 never spawns, so the trader moves on to the next entry.
        if(spawnChance == 0f)
        {
            return false;
        }

        // A chance of 1 skips the random roll; otherwise, for example with 0.25, the entry spawns
        // only when Random.value is at most 0.25 and a spawn transform is set.
        if(spawnChance == 1f || (Random.value <= spawnChance && spawnTransform))
        {
            // An invalid asset key counts as not spawned, so the next entry can still be tried.
            if (dynamicObjectPrefab.RuntimeKeyIsValid())
            {
                // Returns true as soon as the spawn is requested, before the onSpawned callback
                // has run.
                NetworkPrefab.SpawnNetworkPrefab(dynamicObjectPrefab, onSpawned, spawnTransform.position, spawnTransform.rotation, null, true, true, false, true);
                return true;
            }
        }
        return false;
    }
}

public class DynamicObjectForDynamicObjectTrader : HawkNetworkSubBehaviour
{
    byte RPC_CLIENT_EXCHANGE_SUCCESS;

    [SerializeField]
    AssetReference[] acceptedDynamicObjectPrefabs = null;
    [EnumFlag]
    [SerializeField]
    MoneyType allowedMoneyTypes = 0;


    //Objects being spawned after exchanged
    [SerializeField]
    DynamicObjectForDynamicObjectTraderData[] potentialSpawnData = null;

    //Trigger for when an object should be exchanged
    [SerializeField]
    ColliderTriggerEvent exchangeTrigger;

    //Sound to play when exchanged
    [SerializeField]
    [EventRef]
    string exchangeSuccessSound = null;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_EXCHANGE_SUCCESS = networkObject.RegisterRPC(ClientExchangeSuccess);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        exchangeTrigger.onTriggerEnter.AddListener(OnExchangeTriggerEntered);
    }

    void OnExchangeTriggerEntered(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
        // Objects that are inactive (for example, already vanishing) or that have no network
        // object are ignored.
        if(dynamicObject && dynamicObject.gameObject.activeInHierarchy && dynamicObject.networkObject != null)
        {
            bool allowedObject = false;
            if (acceptedDynamicObjectPrefabs != null)
            {
                for(int i = 0; i < acceptedDynamicObjectPrefabs.Length; i++)
                {
                    // Matching is by asset GUID against the object's raw asset id, so any instance
                    // of an accepted prefab qualifies.
                    if (acceptedDynamicObjectPrefabs[i].AssetGUID == dynamicObject.GetAssetIdRaw())
                    {
                        allowedObject = true;
                        break;
                    }
                }
            }

            //Check for allowed money types
            if(!allowedObject && allowedMoneyTypes != MoneyType.None)
            {
                MoneyBag moneyBag = dynamicObject.GetComponent<MoneyBag>();
                if(moneyBag)
                {
                    if (moneyBag.HasMoneyType(allowedMoneyTypes))
                    {
                        //Check if it's a fish. Because there's probably an exploit with fishing fish
                        if(moneyBag.GetMoneyType() == MoneyType.Fish)
                        {
                            FishingFish fish = dynamicObject.GetComponent<FishingFish>();
                            // A fish-type money bag without a FishingFish component ends the
                            // exchange at once.
                            if (!fish)
                            {
                                return;
                            }

                            allowedObject = fish.IsAFish();
                        }
                        else
                        {
                            allowedObject = true;
                        }
                    }
                }
            }

            if (potentialSpawnData != null && allowedObject)
            {
                //Spawn the object if possible
                for (int i = 0; i < potentialSpawnData.Length; i++)
                {
                    if(potentialSpawnData[i].Spawn(null))
                    {
                        //Stop if we successfully spawned an object
                        VanishComponent.VanishAndDestroy(dynamicObject.gameObject);
                        networkObject.SendRPC(RPC_CLIENT_EXCHANGE_SUCCESS, RPCRecievers.All);
                        return;
                    }
                }
            }
        }
    }

    //Plays the sound when the exchange was successful
    void ClientExchangeSuccess(HawkNetReader reader, HawkRPCInfo info)
    {
        // Ignores the RPC unless the host sent it.
        if (!info.sender.IsHost)
        {
            return;
        }

        if (!string.IsNullOrEmpty(exchangeSuccessSound))
        {
            RuntimeManager.PlayOneShot(exchangeSuccessSound, transform.position);
        }
    }
}
