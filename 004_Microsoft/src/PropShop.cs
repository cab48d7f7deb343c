/*
 * Runs a prop shop where a local player entering the ActionEnterExitInteract sees either the
 * shared shop canvas or a per-player UI prefab. A purchase travels as RPCs: the client sends its
 * player's network ID and the catalog index to the server. The server checks that the sender owns
 * that player, loads the ShopPropItem and spawns its prefab at propSpawnPoint, optionally through
 * a DynamicObjectLimitSpawner. On a successful spawn the server tells the buyer, whose client
 * deducts the item's cost; if the limit blocks the spawn, the buyer gets a limit-reached prompt
 * instead. Catalog indexes, not asset references, cross the network, so both ends must resolve an
 * index against the same catalog order.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization.Settings;
using UnityEngine.ResourceManagement.AsyncOperations;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class PropShop : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC IDs assigned in RegisterRPCs; they are only meaningful after registration.
    /// </summary>
    byte RPC_SERVER_PURCHASE;
    byte RPC_CLIENT_PURCHASE_SUCCESSFUL;
    byte RPC_CLIENT_PURCHASE_UNSUCCESSFUL;

    [SerializeField]
    private ShopPropCatalog propCatalog;

    [SerializeField]
    private Transform propSpawnPoint;

    [SerializeField]
    private DynamicObjectLimitSpawner limitSpawner;
    /// <summary>
    /// When true, ServerSpawn is called even if IsSpawnable is false; when false, a full spawner
    /// turns the purchase into the limit-reached prompt.
    /// </summary>
    [SerializeField]
    private bool limitSpawnerDespawnOld = true;

    /// <summary>
    /// If unset or its runtime key is invalid, the shared shop canvas is used instead of spawning
    /// this prefab per player.
    /// </summary>
    [SerializeField]
    private AssetReference overrideUIPrefab;

    ActionEnterExitInteract actionEnterExit;

    /// <summary>
    /// A null value marks a UI load still in progress; the load callback checks that the key is
    /// still present before keeping the instance.
    /// </summary>
    Dictionary<PlayerController, UIPlayerBasedShopPropCanvas> spawnedUIInstances = new();

    protected override void Awake()
    {
        base.Awake();

        actionEnterExit = GetComponent<ActionEnterExitInteract>();
        if (actionEnterExit)
        {
            actionEnterExit.onPlayerEntered += OnPlayerEntered;
            actionEnterExit.onPlayerExited += OnPlayerExited;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        foreach (var val in spawnedUIInstances)
        {
            if(val.Value)
            {
                AddressablesHelper.DestroyRelease(val.Value.gameObject);
            }
        }
        spawnedUIInstances.Clear();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_PURCHASE = networkObject.RegisterRPC(ServerPurchase);
        RPC_CLIENT_PURCHASE_SUCCESSFUL = networkObject.RegisterRPC(ClientPurchaseSuccessful);
        RPC_CLIENT_PURCHASE_UNSUCCESSFUL = networkObject.RegisterRPC(ClientPurchaseUnsuccessful);
    }

    void OnPlayerEntered(PlayerController playerController)
    {
        if (playerController && playerController.IsLocal())
        {
            if (overrideUIPrefab == null || !overrideUIPrefab.RuntimeKeyIsValid())
            {
                PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
                if (playerBasedUI)
                {
                    UIPlayerBasedGameplayCanvas uIPlayerBasedGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                    if (uIPlayerBasedGameplayCanvas)
                    {
                        UIPlayerBasedGameplayShopCanvas shopCanvas = uIPlayerBasedGameplayCanvas.GetShopCanvas();
                        if (shopCanvas)
                        {
                            shopCanvas.ShowPropShopCanvas(this);
                        }
                    }
                }
            }
            else if (!spawnedUIInstances.ContainsKey(playerController))
            {
                // The placeholder goes in before the async load, so re-entering does not start a
                // second load, and an exit in the meantime removes the key and makes the callback
                // discard the late instance.
                spawnedUIInstances[playerController] = null;

                PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
                if (playerControllerUI)
                {
                    // The instance is created asynchronously; a null result is simply not kept.
                    playerControllerUI.CreateUIOnGameplayCanvas(overrideUIPrefab, (x) =>
                    {
                        if (x)
                        {
                            UIPlayerBasedShopPropCanvas prop = x.GetComponent<UIPlayerBasedShopPropCanvas>();
                            if (prop && spawnedUIInstances.ContainsKey(playerController))
                            {
                                // Success, is still in dictionary

                                spawnedUIInstances[playerController] = prop;
                                prop.Show(this);
                            }
                            else
                            {
                                // Fail, missing canvas or was removed from dictionary

                                AddressablesHelper.DestroyRelease(x.gameObject);
                            }
                        }
                    });
                }
            }
        }
    }

    void OnPlayerExited(PlayerController playerController)
    {
        if (playerController && playerController.IsLocal())
        {
            // Both the shared canvas and any spawned instance are closed, since either may have
            // been used on entry.
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedGameplayCanvas uIPlayerBasedGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (uIPlayerBasedGameplayCanvas)
                {
                    UIPlayerBasedGameplayShopCanvas shopCanvas = uIPlayerBasedGameplayCanvas.GetShopCanvas();
                    if (shopCanvas)
                    {
                        shopCanvas.HidePropShopCanvas();
                    }
                }
            }

            UIPlayerBasedShopPropCanvas uIInstance;
            if (spawnedUIInstances.TryGetValue(playerController, out uIInstance))
            {
                if (uIInstance)
                {
                    uIInstance.Hide();

                    AddressablesHelper.DestroyRelease(uIInstance.gameObject);
                }
                // The key is removed even while a load is pending, which is what lets the load
                // callback drop a late instance.
                spawnedUIInstances.Remove(playerController);
            }
        }
    }

    public void ExitShop(PlayerController playerController)
    {
        if (actionEnterExit)
        {
            actionEnterExit.RequestExit(playerController);
        }
    }

    public void Purchase(PlayerController playerController, AssetReferenceT<ShopPropItem> propItem)
    {
        if (!playerController || !propCatalog)
        {
            return;
        }

        int propItemIndex = propCatalog.GetPropItemIndex(propItem);
        if (propItemIndex >= 0)
        {
            // Payload is the player network ID then the item index, read back as UInt32 then Int32
            // by ServerPurchase; an item not found in the catalog gives a negative index and sends
            // nothing.
            networkObject.SendRPC(RPC_SERVER_PURCHASE, RPCRecievers.Server, playerController.networkObject.GetNetworkID(), propItemIndex);
        }

        // The shop is exited whether or not a request was sent.
        ExitShop(playerController);
    }

    void ServerPurchase(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only the server handles this; on other peers the RPC is ignored.
        if (!networkObject.IsServer())
        {
            return;
        }

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Requests naming a player the sender does not own are dropped before the index is even
        // read.
        if(playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            int propItemIndex = reader.ReadInt32();
            if (propItemIndex >= 0 && propCatalog)
            {
                AssetReferenceT<ShopPropItem>[] propItems = propCatalog.GetPropItems();
                // The index must satisfy 0 <= index < Length; with 5 items, index 5 is dropped.
                if (propItems.Length > propItemIndex)
                {
                    AssetReferenceT<ShopPropItem> assetReferenceT = propItems[propItemIndex];
                    if (assetReferenceT != null)
                    {
                        AsyncOperationHandle<ShopPropItem> handle = Addressables.LoadAssetAsync<ShopPropItem>(assetReferenceT);
                        handle.Completed += (x) =>
                        {
                            if (x.Status == AsyncOperationStatus.Succeeded)
                            {
                                try
                                {
                                    ShopPropItem shopPropItem = x.Result;

                                    AssetReference prefabRef = shopPropItem.propPrefabRef;
                                    if (prefabRef != null)
                                    {
                                        if (propSpawnPoint)
                                        {
                                            // Runs after the spawn finishes; a null result sends
                                            // nothing, so the buyer is neither charged nor
                                            // prompted.
                                            System.Action<HawkNetworkBehaviour> spawnAction = (x) =>
                                            {
                                                if (x)
                                                {
                                                    networkObject.SendRPC(RPC_CLIENT_PURCHASE_SUCCESSFUL, info.sender, playerController.networkObject.GetNetworkID(), propItemIndex);
                                                }
                                            };

                                            if (limitSpawner)
                                            {
                                                // Spawns when there is room or when old objects may
                                                // be despawned; otherwise the buyer gets the
                                                // unsuccessful RPC, which carries only the player
                                                // ID.
                                                if (limitSpawner.IsSpawnable() || limitSpawnerDespawnOld)
                                                {
                                                    limitSpawner.ServerSpawn(prefabRef, spawnAction, propSpawnPoint.position, propSpawnPoint.rotation);
                                                }
                                                else
                                                {
                                                    networkObject.SendRPC(RPC_CLIENT_PURCHASE_UNSUCCESSFUL, info.sender, playerController.networkObject.GetNetworkID());
                                                }
                                            }
                                            else
                                            {
                                                // Without a limit spawner the prefab is spawned
                                                // directly, with no cap.
                                                NetworkPrefab.SpawnNetworkPrefab(prefabRef, spawnAction, propSpawnPoint.position, propSpawnPoint.rotation);
                                            }
                                        }
                                    }
                                }
                                catch (System.Exception e) 
                                {
                                    // Errors while reading the item or starting the spawn are
                                    // logged rather than thrown out of the completion callback.
                                    Debug.LogError(e.ToString());
                                }
                                finally
                                {
                                    // The item asset is released once the try block ends, whether
                                    // or not it threw.
                                    Addressables.Release(handle);
                                }
                            }
                        };
                    }
                }
            }
        }
    }

    void ClientPurchaseSuccessful(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController && info.sender.IsHost) // Ensure from host
        {
            // The index is read after the player ID, matching the server's send order, and
            // bounds-checked the same way.
            int propItemIndex = reader.ReadInt32();
            if (propItemIndex >= 0 && propCatalog)
            {
                AssetReferenceT<ShopPropItem>[] propItems = propCatalog.GetPropItems();
                if (propItems.Length > propItemIndex)
                {
                    AssetReferenceT<ShopPropItem> assetReferenceT = propItems[propItemIndex];
                    if (assetReferenceT != null)
                    {
                        // The cost comes from the item loaded on this client, so the deduction
                        // uses the local catalog's entry at that index.
                        AsyncOperationHandle<ShopPropItem> handle = Addressables.LoadAssetAsync<ShopPropItem>(assetReferenceT);
                        handle.Completed += (x) =>
                        {
                            if (x.Status == AsyncOperationStatus.Succeeded)
                            {
                                PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
                                if (playerControllerEmployment)
                                {
                                    // Money is only deducted here, after the server reports a
                                    // successful spawn; a cost of 30 takes 100 to 70.
                                    playerControllerEmployment.UpdateMoney(-x.Result.cost);
                                }

                                Addressables.Release(handle);
                            }
                        };
                    }
                }
            }
        }
    }

    void ClientPurchaseUnsuccessful(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only the host may trigger the prompt.
        if (!info.sender.IsHost)
        {
            return;
        }

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Shown only when the named player is the local one.
        if (playerController && playerController.IsLocal())
        {
            PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
            if (playerControllerUI)
            {
                string title = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_PropShop_Prompt_LimitReached_Title");
                string description = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_PropShop_Prompt_LimitReached_Desc");

                playerControllerUI.Prompt(title, description, new PromptButtonAction(LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Ok"), null));
            }
        }
    }

    public ShopPropCatalog GetPropCatalog()
    {
        return propCatalog;
    }

    void OnDrawGizmos()
    {
        Gizmos.color = Color.magenta;

        if (propSpawnPoint)
        {
            // Draws a 1-unit magenta wire cube at the spawn point in the editor.
            Gizmos.DrawWireCube(propSpawnPoint.transform.position, Vector3.one);
        }
    }
}
