/*
 * Tracks what one player has unlocked (houses, vehicles, clothing, pets, presents and counter
 * stats) by reading and changing the save data that PlayerController returns. It also queues
 * on-screen notifications for the owning player. Awake subscribes to PlayerController's network
 * and data callbacks, NetworkStart stores the network object that most methods check first, and
 * Update shows queued prompts one at a time. House changes are mirrored between the owner and the
 * server through four RPCs. Vehicle and clothing unlocks load a prefab asynchronously and keep
 * pending sets so the same asset is not loaded twice at once. When save data loads, the owner
 * restores default clothing, saved presents and reward checks, and the server replays saved houses
 * to BuyableHouseManager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using HawkNetworking;

[DisallowMultipleComponent]
public class PlayerControllerUnlocker : MonoBehaviour
{
    /// <summary>
    /// UnlockHouse refuses to add a house once the scene's list already holds this many entries, so
    /// with a value of 1 a second house in the same scene is rejected.
    /// </summary>
    public const int MAX_HOUSES_PER_SCENE = 1;

    /// <summary>
    /// Each entry is a sprite and text pair from PromptUnlock. Entries are shown first in, first
    /// out, and only after the two job prompts have been drained.
    /// </summary>
    private Queue<KeyValuePair<Sprite, string>> unlockQueue = new Queue<KeyValuePair<Sprite, string>>();
    /// <summary>
    /// Filled only on the owner by PromptFishCaught. An entry whose asset is destroyed before
    /// display is dequeued and dropped.
    /// </summary>
    private Queue<FishCatchableScriptableObject> fishCaughtQueue = new Queue<FishCatchableScriptableObject>();
    /// <summary>
    /// Mission queues are filled by PromptMissionStarted and PromptMissionCompleted and shown after
    /// every other kind of prompt, started before completed.
    /// </summary>
    private Queue<WorldMissionInfo> missionStartedQueue = new Queue<WorldMissionInfo>();
    private Queue<WorldMissionInfo> missionCompletedQueue = new Queue<WorldMissionInfo>();

    // These are just prompts they could all be queued
    private int jobCompletedNotficationQueue;
    /// <summary>
    /// Job prompts carry no data, so a pending count is enough. UpdateNotificationPrompts
    /// decrements the count by one each time it shows a prompt.
    /// </summary>
    private int jobFailedNotficationQueue;

    /// <summary>
    /// These hold the ids returned by RegisterRPC in RegisterCustomRPCs. Until that callback runs
    /// they keep their default of zero.
    /// </summary>
    private byte RPC_CLIENT_HOUSE_UNLOCK;
    private byte RPC_CLIENT_HOUSE_LOCK;
    /// <summary>
    /// The SERVER ids are sent by the owner to the server. The CLIENT ids above are sent by a
    /// server that is not the owner back to the owner.
    /// </summary>
    private byte RPC_SERVER_HOUSE_UNLOCK;
    private byte RPC_SERVER_HOUSE_LOCK;

    /// <summary>
    /// The scene is passed along with the GUID because house lists in the save data are kept per
    /// scene.
    /// </summary>
    public delegate void PlayerControllerUnlockerHouseDelegate(Scene scene, Guid houseGUID);
    /// <summary>
    /// caller is the object passed in to UnlockClothing or UnlockNoneClothes. It is forwarded
    /// unchanged to listeners.
    /// </summary>
    public delegate void PlayerControllerUnlockerClothes(object caller, Guid clothingGUID);
    public delegate void PlayerControllerUnlockerPresent(PlayerController controller, Guid presentGuid);

    /// <summary>
    /// Raised by OnHouseUnlocked. That covers fresh unlocks and also the server replaying saved
    /// houses after data loads.
    /// </summary>
    public PlayerControllerUnlockerHouseDelegate onHouseUnlocked;
    public PlayerControllerUnlockerHouseDelegate onHouseLocked;

    /// <summary>
    /// onPreClothesUnlocked fires for every valid piece passed to UnlockClothing, even one already
    /// owned. onClothesUnlocked fires only when the piece is newly added.
    /// </summary>
    public PlayerControllerUnlockerClothes onPreClothesUnlocked;
    public PlayerControllerUnlockerClothes onClothesUnlocked;

    /// <summary>
    /// Raised by UnlockPresent(Guid) after the GUID is recorded and before the counter prompt and
    /// reward check.
    /// </summary>
    public PlayerControllerUnlockerPresent onPresentCollected;

    /// <summary>
    /// When this is left unassigned, OnPresentUnlockedChanged skips the percentage reward check
    /// entirely.
    /// </summary>
    [SerializeField]
    private PresentRewardDataScriptableObject presentRewardData;

    private PlayerController playerController;
    private PlayerControllerPet playerControllerPet;

    /// <summary>
    /// Stays null until PlayerController invokes NetworkStart. Most vehicle methods and both Prompt
    /// enqueue methods return early while it is null.
    /// </summary>
    private HawkNetworkObject networkObject;

    /// <summary>
    /// The notification widgets stay null until OnPlayerBasedUIAssigned finds a prompt canvas.
    /// Queued items wait until a matching widget exists.
    /// </summary>
    private UIPlayerBasedPromptUnlockNotification unlockNotfication;
    private UIPlayerBasedPromptFishCaughtNotification fishCaughtNotification;

    private UIPlayerBasedPromptMissionInfoNotification missionStartedNotification;
    private UIPlayerBasedPromptMissionInfoNotification missionCompletedNotification;

    private UIPlayerBasedPromptJobNotification jobCompletedNotification;
    private UIPlayerBasedPromptJobNotification jobFailedNotification;

    /// <summary>
    /// Both sets hold assets whose prefab load is in progress, which stops the same asset from
    /// starting a second load. LockClothing removing an entry also cancels the pending clothing
    /// unlock.
    /// </summary>
    private HashSet<ClothingAssetReference> pendingUnlockClothing = new HashSet<ClothingAssetReference>();
    private HashSet<VehicleAssetReference> pendingUnlockVehicles = new HashSet<VehicleAssetReference>();

    /// <summary>
    /// Registers with PlayerController's callbacks. It assumes a PlayerController on the same
    /// GameObject, because GetComponent's result is used without a check.
    /// </summary>
    private void Awake()
    {
        this.playerController = GetComponent<PlayerController>();
        this.playerController.networkStart.AddCallback(this.NetworkStart);
        this.playerController.registerRPCs.AddCallback(this.RegisterCustomRPCs);
        this.playerController.onPlayerBasedUIAssigned += this.OnPlayerBasedUIAssigned;
        this.playerController.onPersistentDataLoaded += this.OnPersistentDataLoaded;

        // Optional component. The pet methods return false or do nothing when it is missing.
        playerControllerPet = GetComponent<PlayerControllerPet>();
    }

    // Unlocks none clothes, like blink, bowler
    public void UnlockNoneClothes()
    {
        // The unlock is deferred until PersistentContentManager has finished loading, so the call
        // may complete later than this method returns.
        UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(delegate ()
        {
            UnitySingleton<PersistentContentManager>.Instance.UnlockDefaultClothing(this);
        });
    }

    /// <summary>
    /// Called through PlayerController.registerRPCs. Each RegisterRPC call returns the byte id that
    /// the matching SendRPC calls use later.
    /// </summary>
    private void RegisterCustomRPCs(HawkNetworkObject networkObject)
    {
        this.RPC_CLIENT_HOUSE_UNLOCK = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientHouseUnlock));
        this.RPC_CLIENT_HOUSE_LOCK = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientHouseLock));

        this.RPC_SERVER_HOUSE_UNLOCK = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ServerHouseUnlock));
        // Note that the handler bound here is spelled ServertHouseLock.
        this.RPC_SERVER_HOUSE_LOCK = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ServertHouseLock));
    }

    /// <summary>
    /// Stores the network object that later ownership and server checks depend on.
    /// </summary>
    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        UIPlayerBasedPromptCanvas canvas = playerBasedUI.GetUIPromptCanvas();
        // Without a canvas, the widgets keep their previous values and queued prompts are not
        // shown.
        if (canvas)
        {
            this.unlockNotfication = canvas.GetUnlockNotification();
            this.fishCaughtNotification = canvas.GetFishCaughtNotification();

            this.missionStartedNotification = canvas.GetMissionStartedNotfication();
            this.missionCompletedNotification = canvas.GetMissionCompletedNotfication();

            this.jobCompletedNotification = canvas.GetJobCompleteNotification();
            this.jobFailedNotification = canvas.GetJobFailedNotification();
        }
    }

    /// <summary>
    /// Prompts are shown only after the network object exists and no loading screen is up, so
    /// anything queued during loading waits.
    /// </summary>
    private void Update()
    {
        if (this.networkObject == null)
        {
            return;
        }

        if (UnitySingleton<UILoadingCanvas>.Instance.IsShowingLoading())
        {
            return;
        }
        this.UpdateNotificationPrompts();
    }

    /// <summary>
    /// Shows at most one prompt per call, chosen in a fixed priority order. Non-owners never show
    /// prompts.
    /// </summary>
    private void UpdateNotificationPrompts()
    {
        if (!this.networkObject.IsOwner())
        {
            return;
        }

        // Early return
        if (((this.unlockNotfication && this.unlockNotfication.IsShowing() ? 1 : 0) |
           (this.fishCaughtNotification && this.fishCaughtNotification.IsShowing() ? 1 : 0) |
           (this.missionStartedNotification && this.missionStartedNotification.IsShowing() ? 1 : 0) |
           (this.missionCompletedNotification && this.missionCompletedNotification.IsShowing() ? 1 : 0) |
           (this.jobCompletedNotification && this.jobCompletedNotification.IsShowing() ? 1 : 0) |
           (this.jobFailedNotification && this.jobFailedNotification.IsShowing() ? 1 : 0) |
           0) != 0)
        {
            // The bitwise | forces all six checks to run. If any widget is still showing, nothing
            // new is started this frame, so prompts never overlap.
            return;
        }

        // Priority order is job completed, job failed, unlock, fish, mission started, mission
        // completed. Each branch returns after one item, so for example two job completions and
        // one unlock need three free frames.
        if (this.jobCompletedNotficationQueue > 0 && this.jobCompletedNotification)
        {
            --this.jobCompletedNotficationQueue;
            this.jobCompletedNotification.Show();
            return;
        }

        if (this.jobFailedNotficationQueue > 0 && this.jobFailedNotification)
        {
            --this.jobFailedNotficationQueue;
            this.jobFailedNotification.Show();
            return;
        }

        if (this.unlockQueue.Count > 0 && this.unlockNotfication)
        {
            // An unlock entry is shown even if its sprite or text is null. Only the widget itself
            // is checked.
            KeyValuePair<Sprite, string> unlockData = this.unlockQueue.Dequeue();
            this.unlockNotfication.Show(unlockData);
            return;
        }

        if (this.fishCaughtQueue.Count > 0 && this.fishCaughtNotification)
        {
            FishCatchableScriptableObject fishData = this.fishCaughtQueue.Dequeue();
            // Unity's overloaded bool check treats a destroyed asset as false. Such an entry is
            // removed from the queue without being shown.
            if (fishData)
            {
                this.fishCaughtNotification.Show(fishData);
            }
            return;
        }

        if (this.missionStartedQueue.Count > 0 && this.missionStartedNotification)
        {
            WorldMissionInfo info = this.missionStartedQueue.Dequeue();
            // A null info entry is still removed from the queue, so it cannot block later
            // missions.
            if (info != null)
            {
                this.missionStartedNotification.Show(info);
            }
            return;
        }
        if (this.missionCompletedQueue.Count > 0 && this.missionCompletedNotification)
        {
            WorldMissionInfo info = this.missionCompletedQueue.Dequeue();
            if (info != null)
            {
                this.missionCompletedNotification.Show(info);
            }
            return;
        }
    }

    /// <summary>
    /// Builds the counter prompt for the given type from save data. It does nothing when
    /// PersistentContentManager has no misc data or the type has no case below.
    /// </summary>
    public void ShowCounter(PromptCounterType counterType)
    {
        MiscDataScriptableObject miscData = UnitySingleton<PersistentContentManager>.Instance.GetMiscData();
        if (miscData)
        {
            switch (counterType)
            {
                case PromptCounterType.Present:
                    // The present counter shows unlocked out of total. The boolean result of
                    // HasUnlockedAllPresentsInActiveScene is ignored here.
                    this.HasUnlockedAllPresentsInActiveScene(out var currentAmount, out var totalAmount);
                    this.PromptCounter(miscData.GetCounterData(counterType), currentAmount, totalAmount);
                    break;
                case PromptCounterType.Snowman:
                    {
                        SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
                        if (persistentData != null && persistentData.MiscData != null)
                        {
                            // The snowman counter passes no total, so PromptCounter receives outof
                            // = -1.
                            ushort counterValue = persistentData.MiscData.GetWobblyStat(WobblyPlayerStat.SnowmanDestroyed);
                            this.PromptCounter(miscData.GetCounterData(counterType), counterValue);
                        }
                        break;
                    }
                case PromptCounterType.ToxicWasteBarrelsFed:
                    {
                        SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
                        if (persistentData != null && persistentData.MiscData != null)
                        {
                            int counterValue = persistentData.MiscData.GetWobblyStat(WobblyPlayerStat.ToxicWasteBarrelsFed);
                            // The total shown depends on progress: 10 barrels shows 10 of 25,
                            // while 25 or 30 barrels shows 25 of 50 or 30 of 50.
                            if (counterValue < 25)
                            {
                                this.PromptCounter(miscData.GetCounterData(PromptCounterType.ToxicWasteBarrelsFed), counterValue, 25);
                            }
                            else
                            {
                                this.PromptCounter(miscData.GetCounterData(PromptCounterType.ToxicWasteBarrelsFed), counterValue, 50);
                            }
                        }
                        break;
                    }
                case PromptCounterType.CandyCanes:
                    {
                        SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
                        if (persistentData != null && persistentData.MiscData != null)
                        {
                            // Like the snowman counter, candy canes are shown as a bare count with
                            // the default outof of -1.
                            ushort counterValue = persistentData.MiscData.GetWobblyStat(WobblyPlayerStat.CandyCanes);
                            this.PromptCounter(miscData.GetCounterData(counterType), counterValue);
                        }
                        break;
                    }
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Enqueues only when both the mission and its info exist. Unlike PromptUnlock there is no
    /// owner check, but only the owner shows the queue.
    /// </summary>
    public void PromptMissionCompleted(WorldMission worldMission)
    {
        if (worldMission)
        {
            WorldMissionInfo info = worldMission.GetWorldMissionInfo();
            if (info != null)
            {
                this.missionCompletedQueue.Enqueue(info);
            }
        }
    }

    public void PromptMissionStarted(WorldMission worldMission)
    {
        if (worldMission)
        {
            WorldMissionInfo info = worldMission.GetWorldMissionInfo();
            if (info != null)
            {
                this.missionStartedQueue.Enqueue(info);
            }
        }
    }

    /// <summary>
    /// Forwards to PlayerControllerUI. It is silently dropped when the controller or its UI is
    /// missing.
    /// </summary>
    public void PromptCounter(GameplayCounterPromptDisplayData displayData, int current, int outof = -1)
    {
        if (this.playerController)
        {
            PlayerControllerUI playerControllerUI = this.playerController.GetPlayerControllerUI();
            if (playerControllerUI)
            {
                playerControllerUI.PromptCounter(displayData, current, outof);
            }
        }
    }

    /// <summary>
    /// Returns false whenever the controller or its UI is unavailable, so callers cannot tell "not
    /// showing" apart from "no UI".
    /// </summary>
    public bool IsPromptCounterShowing()
    {
        if (this.playerController)
        {
            PlayerControllerUI playerControllerUI = this.playerController.GetPlayerControllerUI();
            if (playerControllerUI)
            {
                return playerControllerUI.IsPromptCounterShowing();
            }
        }
        return false;
    }

    /// <summary>
    /// The handle is passed through unchanged to PlayerControllerUI.LockPromptCounter. A matching
    /// UnlockPromptCounter call with the same handle goes through the same path.
    /// </summary>
    public void LockPromptCounter(System.Object handle)
    {
        if (this.playerController)
        {
            PlayerControllerUI playerControllerUI = this.playerController.GetPlayerControllerUI();
            if (playerControllerUI)
            {
                playerControllerUI.LockPromptCounter(handle);
            }
        }
    }

    public void UnlockPromptCounter(System.Object handle)
    {
        if (this.playerController)
        {
            PlayerControllerUI playerControllerUI = this.playerController.GetPlayerControllerUI();
            if (playerControllerUI)
            {
                playerControllerUI.UnlockPromptCounter(handle);
            }
        }
    }

    /// <summary>
    /// Increments the pending count. The prompt appears later from UpdateNotificationPrompts, on
    /// the owner only.
    /// </summary>
    public void PromptJobCompleted()
    {
        ++this.jobCompletedNotficationQueue;
    }

    public void PromptJobFailed()
    {
        ++this.jobFailedNotficationQueue;
    }

    /// <summary>
    /// Ignored on non-owners and before NetworkStart, because only the owner displays prompts.
    /// </summary>
    public void PromptUnlock(Sprite unlockSprite, string unlockText)
    {
        if (this.networkObject == null || !this.networkObject.IsOwner())
        {
            return;
        }

        this.unlockQueue.Enqueue(new KeyValuePair<Sprite, string>(unlockSprite, unlockText));
    }

    /// <summary>
    /// A null or destroyed fish asset is rejected here, before it can reach the queue.
    /// </summary>
    public void PromptFishCaught(FishCatchableScriptableObject fishCatchable)
    {
        if (this.networkObject == null || !this.networkObject.IsOwner() || !fishCatchable)
        {
            return;
        }

        this.fishCaughtQueue.Enqueue(fishCatchable);
    }

    /// <summary>
    /// Adds the house to the save data for the given scene. On success it notifies
    /// BuyableHouseManager and listeners, then mirrors the change over RPC. Returns false when the
    /// controller or save data is missing, the scene is at its house limit, or AddHouse fails.
    /// </summary>
    public bool UnlockHouse(Scene scene, Guid houseGUID)
    {
        if (!this.playerController)
        {
            return false;
        }

        bool success = false;
        SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
        if (persistentData != null)
        {
            List<Guid> guids = persistentData.HousesData.GetHouses(scene);
            // A null list counts as zero houses. For example, with the limit of 1, a scene whose
            // list already has one GUID skips AddHouse and the method returns false.
            if (guids == null || guids.Count < PlayerControllerUnlocker.MAX_HOUSES_PER_SCENE)
            {
                success = persistentData.HousesData.AddHouse(scene, houseGUID);
            }
        }

        if (success)
        {
            this.OnHouseUnlocked(scene, houseGUID);

            // The owner reports the unlock to the server. On the server, ServerHouseUnlock then
            // runs UnlockHouse against the server's copy of the data.
            if (this.networkObject.IsOwner())
            {
                this.networkObject.SendRPC(this.RPC_SERVER_HOUSE_UNLOCK, HawkNetworking.RPCRecievers.Server, new object[]
                {
                    houseGUID
                });
            }
        }

        // A server acting on a player it does not own forwards the unlock to that owner. The owner
        // then runs UnlockHouse on its own data, which sends the server RPC again if its add
        // succeeds.
        if (success && this.networkObject.IsServer() && !this.networkObject.IsOwner())
        {
            this.networkObject.SendRPC(this.RPC_CLIENT_HOUSE_UNLOCK, HawkNetworking.RPCRecievers.Owner, new object[]
            {
                houseGUID
            });
        }

        return success;
    }

    /// <summary>
    /// Mirror of UnlockHouse for removal. No count limit applies, and success depends only on
    /// RemoveHouse.
    /// </summary>
    public bool LockHouse(Scene scene, Guid houseGUID)
    {
        if (!this.playerController)
        {
            return false;
        }

        bool success = false;
        SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
        if (persistentData != null)
        {
            // Succeeds only when RemoveHouse reports a removal, so locking a house that is not in
            // the list raises no events and sends no RPCs.
            success = persistentData.HousesData.RemoveHouse(scene, houseGUID);
        }

        if (success)
        {
            this.OnHouseLocked(scene, houseGUID);

            if (this.networkObject.IsOwner())
            {
                this.networkObject.SendRPC(this.RPC_SERVER_HOUSE_LOCK, HawkNetworking.RPCRecievers.Server, new object[]
                {
                    houseGUID
                });
            }
        }

        // Same server-to-owner forwarding as in UnlockHouse, so the owner's data also drops the
        // house.
        if (success && this.networkObject.IsServer() && !this.networkObject.IsOwner())
        {
            this.networkObject.SendRPC(this.RPC_CLIENT_HOUSE_LOCK, HawkNetworking.RPCRecievers.Owner, new object[]
            {
                houseGUID
            });
        }

        return success;
    }

    /// <summary>
    /// Owner only. The vehicle prefab is instantiated without networking so that its PlayerVehicle
    /// can be passed to vehiclesData.UnlockVehicle. The instance is then deactivated and released.
    /// </summary>
    public void UnlockVehicle(VehicleAssetReference vehicleAssetReference)
    {
        if (this.networkObject == null)
        {
            return;
        }

        if (vehicleAssetReference == null)
        {
            return;
        }

        // A second call for the same reference while its instantiation is in progress returns here
        // instead of creating another instance.
        if (this.pendingUnlockVehicles.Contains(vehicleAssetReference))
        {
            return;
        }

        if (this.networkObject.IsOwner())
        {
            SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
            if (persistentData != null)
            {
                PlayerVehiclesData vehiclesData = persistentData.VehiclesData;
                if (vehiclesData != null)
                {
                    // Marked pending before instantiation starts. The callback removes the mark
                    // whether or not an instance was produced.
                    this.pendingUnlockVehicles.Add(vehicleAssetReference);
                    HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(vehicleAssetReference.prefab, delegate (HawkNetworkBehaviour x)
                    {
                        if (x)
                        {
                            PlayerVehicle vehicle = x.GetComponent<PlayerVehicle>();
                            if (vehicle && vehiclesData != null)
                            {
                                vehiclesData.UnlockVehicle(vehicle);
                            }
                            // The temporary instance exists only to read vehicle data from, so it
                            // is hidden and its Addressables instance released right after use.
                            x.gameObject.SetActive(false);
                            Addressables.ReleaseInstance(x.gameObject);
                        }
                        this.pendingUnlockVehicles.Remove(vehicleAssetReference);
                    }, null, null);
                }
            }
        }
    }

    /// <summary>
    /// Owner only. It clears any pending unlock mark for the reference and removes the vehicle from
    /// the save data.
    /// </summary>
    public void LockVehicle(VehicleAssetReference vehicleAssetReference)
    {
        if (this.networkObject == null)
        {
            return;
        }

        if (this.networkObject.IsOwner())
        {
            SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
            if (persistentData != null)
            {
                PlayerVehiclesData vehiclesData = persistentData.VehiclesData;
                if (vehiclesData != null)
                {
                    this.pendingUnlockVehicles.Remove(vehicleAssetReference);
                    vehiclesData.LockVehicle(vehicleAssetReference);
                }
            }
        }
    }

    /// <summary>
    /// Pet handling lives in PlayerControllerPet. Without that component these calls do nothing.
    /// </summary>
    public void UnlockPet(AssetReference pet)
    {
        if (playerControllerPet)
        {
            playerControllerPet.UnlockPet(pet);
        }
    }

    public void LockPet(AssetReference pet)
    {
        if (playerControllerPet)
        {
            playerControllerPet.LockPet(pet);
        }
    }

    /// <summary>
    /// Returns false when the PlayerControllerPet component is absent.
    /// </summary>
    public bool IsPetUnlocked(AssetReference petPrefab)
    {
        if (!playerControllerPet)
        {
            return false;
        }
        return playerControllerPet.IsPetUnlocked(petPrefab);
    }

    public bool IsPetUnlocked(PetAssetReference petPrefab)
    {
        if (!playerControllerPet)
        {
            return false;
        }
        return playerControllerPet.IsPetUnlocked(petPrefab);
    }

    /// <summary>
    /// Vehicle data is read only on the owner. Non-owners and calls before NetworkStart always get
    /// false.
    /// </summary>
    public bool IsVehicleUnlocked(PlayerVehicle vehicle)
    {
        if (this.networkObject == null)
        {
            return false;
        }
        if (this.networkObject.IsOwner())
        {
            SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
            if (persistentData != null)
            {
                PlayerVehiclesData vehiclesData = persistentData.VehiclesData;
                if (vehiclesData != null)
                {
                    return vehiclesData.IsVehicleUnlocked(vehicle);
                }
            }
        }
        return false;
    }

    public bool IsVehicleUnlocked(Guid guid)
    {
        if (this.networkObject == null)
        {
            return false;
        }
        if (this.networkObject.IsOwner())
        {
            SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
            if (persistentData != null)
            {
                PlayerVehiclesData vehiclesData = persistentData.VehiclesData;
                if (vehiclesData != null)
                {
                    return vehiclesData.IsVehicleUnlocked(guid);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Owner only. It passes the vehicle to vehiclesData.UpdateCustomizeData and does nothing
    /// elsewhere.
    /// </summary>
    public void UpdateVehicleCustomizeData(PlayerVehicle vehicle)
    {
        if (this.networkObject == null)
        {
            return;
        }

        if (this.networkObject.IsOwner())
        {
            SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
            if (persistentData != null)
            {
                PlayerVehiclesData vehiclesData = persistentData.VehiclesData;
                if (vehiclesData != null)
                {
                    vehiclesData.UpdateCustomizeData(vehicle);
                }
            }
        }
    }

    /// <summary>
    /// Returns null unless this is the owner and the vehicle has an unlocked entry in the save
    /// data.
    /// </summary>
    public VehicleCustomizeDataBase GetVehicleCustomizeData(PlayerVehicle vehicle)
    {
        if (this.networkObject == null)
        {
            return null;
        }

        if (this.networkObject.IsOwner())
        {
            SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
            if (persistentData != null)
            {
                PlayerVehiclesData vehiclesData = persistentData.VehiclesData;
                if (vehiclesData != null)
                {
                    VehicleData customizeData = vehiclesData.GetUnlockedData(vehicle);
                    if (customizeData != null)
                    {
                        return customizeData.CustomizeData;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Loads the clothing prefab asynchronously, then unlocks it through the ClothingPiece
    /// overload. A reference already pending is ignored, which stops duplicate loads.
    /// </summary>
    public void UnlockClothing(object caller, ClothingAssetReference clothingAssetReference)
    {
        if (this.playerController == null)
        {
            return;
        }

        if (this.playerController.GetPlayerPersistentData() == null || this.playerController.GetPlayerPersistentData().WardrobeData == null)
        {
            return;
        }

        if (clothingAssetReference != null)
        {
            if (this.pendingUnlockClothing.Contains(clothingAssetReference))
            {
                return;
            }

            this.pendingUnlockClothing.Add(clothingAssetReference);
            // The callback runs after the load completes, possibly later. The pending set lets a
            // LockClothing call in between cancel it.
            clothingAssetReference.clothingPrefab.Load(delegate (GameObject x)
            {
                // If LockClothing removed the reference during loading, the unlock and the unload
                // below are both skipped.
                if (this.pendingUnlockClothing.Contains(clothingAssetReference))
                {
                    if (x)
                    {
                        this.UnlockClothing(caller, x.GetComponent<ClothingPiece>());
                    }
                    // The prefab is unloaded right after ClothingPiece data has been exported from
                    // it, and the pending mark is cleared.
                    clothingAssetReference.clothingPrefab.Unload(null);
                    this.pendingUnlockClothing.Remove(clothingAssetReference);
                }
            });
        }
    }

    /// <summary>
    /// Resolves the asset reference to a ClothingAssetReference through ClothingManager. Unknown
    /// references are ignored.
    /// </summary>
    public void UnlockClothing(object caller, AssetReference clothingPiece)
    {
        if (this.playerController == null)
        {
            return;
        }

        if (this.playerController.GetPlayerPersistentData() == null || this.playerController.GetPlayerPersistentData().WardrobeData == null)
        {
            return;
        }

        ClothingAssetReference clothingReference = UnitySingleton<ClothingManager>.Instance.GetClothingReference(clothingPiece);

        if (clothingReference != null)
        {
            this.UnlockClothing(caller, clothingReference);
        }
    }

    /// <summary>
    /// Adds the piece's exported data to the list for its selection type unless a matching entry
    /// already exists. Duplicates are never added.
    /// </summary>
    public void UnlockClothing(object caller, ClothingPiece clothingPiece)
    {
        if (this.playerController == null || !clothingPiece)
        {
            return;
        }

        if (this.playerController.GetPlayerPersistentData() == null || this.playerController.GetPlayerPersistentData().WardrobeData == null)
        {
            return;
        }

        List<ClothingPieceData> unlockedClothing = this.playerController.GetPlayerPersistentData().WardrobeData.GetUnlockedClothingData(clothingPiece.GetClothingSelectionType());
        if (unlockedClothing != null)
        {
            // Fired before the duplicate check, so listeners see every attempt, including pieces
            // that are already unlocked.
            this.onPreClothesUnlocked?.Invoke(caller, clothingPiece.GetGuid());
            if (unlockedClothing.Exists((ClothingPieceData x) => x.IsClothingPiece(clothingPiece)) == false)
            {
                this.onClothesUnlocked?.Invoke(caller, clothingPiece.GetGuid());
                Debug.Log("Unlocked clothing " + clothingPiece.gameObject.name + " type " + clothingPiece.GetClothingSelectionType());
                // The entry is added to the list returned by GetUnlockedClothingData for this
                // piece's selection type.
                unlockedClothing.Add(clothingPiece.ExportClothingPieceData());
            }
        }
    }

    /// <summary>
    /// Resolves the asset through ClothingManager and then locks by GUID. Unknown references are
    /// ignored.
    /// </summary>
    public void LockClothing(AssetReference clothingPiece)
    {
        if (this.playerController == null)
        {
            return;
        }

        if (this.playerController.GetPlayerPersistentData() == null || this.playerController.GetPlayerPersistentData().WardrobeData == null)
        {
            return;
        }

        ClothingAssetReference clothingReference = UnitySingleton<ClothingManager>.Instance.GetClothingReference(clothingPiece);

        if (clothingReference != null)
        {
            this.LockClothing(clothingReference);
        }
    }

    /// <summary>
    /// Removes every entry matching the piece from its selection type's list. It logs only if at
    /// least one entry was removed.
    /// </summary>
    public void LockClothing(ClothingPiece clothingPiece)
    {
        if (this.playerController == null || !clothingPiece)
        {
            return;
        }

        if (this.playerController.GetPlayerPersistentData() == null || this.playerController.GetPlayerPersistentData().WardrobeData == null)
        {
            return;
        }

        List<ClothingPieceData> unlockedClothing = this.playerController.GetPlayerPersistentData().WardrobeData.GetUnlockedClothingData(clothingPiece.GetClothingSelectionType());
        if (unlockedClothing != null && unlockedClothing.RemoveAll((ClothingPieceData x) => x.IsClothingPiece(clothingPiece)) > 0)
        {
            Debug.Log("Locked clothing " + clothingPiece.gameObject.name);
        }
    }

    /// <summary>
    /// Clearing the pending mark first cancels any in-progress UnlockClothing load. Removal then
    /// matches on clothingPrefabGUID against the reference's clothingGuid.
    /// </summary>
    public void LockClothing(ClothingAssetReference clothingReference)
    {
        if (this.playerController == null || clothingReference == null)
        {
            return;
        }

        if (this.playerController.GetPlayerPersistentData() == null || this.playerController.GetPlayerPersistentData().WardrobeData == null)
        {
            return;
        }

        this.pendingUnlockClothing.Remove(clothingReference);

        List<ClothingPieceData> unlockedClothing = this.playerController.GetPlayerPersistentData().WardrobeData.GetUnlockedClothingData(clothingReference.selectionType);
        if (unlockedClothing != null && unlockedClothing.RemoveAll((ClothingPieceData x) => x.clothingPrefabGUID == clothingReference.clothingGuid) > 0)
        {
            Debug.Log("Locked clothing " + clothingReference.clothingGuid);
        }
    }

    /// <summary>
    /// Local player only. The present's GUID is taken from its GUIDComponent, and a present without
    /// one is ignored.
    /// </summary>
    public void UnlockPresent(Present present)
    {
        if (!present || !this.playerController)
        {
            return;
        }

        if (!this.playerController.IsLocal())
        {
            return;
        }

        GUIDComponent guidComponent = present.GetGUIDComponent();
        if (guidComponent)
        {
            Guid presentGuid = guidComponent.GetGUID();
            this.UnlockPresent(presentGuid);
        }
    }

    /// <summary>
    /// Records the present, raises onPresentCollected, shows the present counter, then reruns the
    /// percentage reward check, in that order. Only the local player's data is touched.
    /// </summary>
    public void UnlockPresent(Guid presentGUID)
    {
        if (!this.playerController)
        {
            return;
        }

        if (!this.playerController.IsLocal())
        {
            return;
        }

        SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
        persistentData.MiscData.UnlockPresent(presentGUID);

        this.onPresentCollected?.Invoke(this.playerController, presentGUID);

        // The counter is shown after recording, so the new present is already included in the
        // current count.
        this.ShowCounter(PromptCounterType.Present);

        this.OnPresentUnlockedChanged();
    }

    /// <summary>
    /// Removes the present when it has a GUIDComponent. The reward check below runs either way.
    /// </summary>
    public void LockPresent(Present present)
    {
        if (!present || !this.playerController)
        {
            return;
        }

        if (!this.playerController.IsLocal())
        {
            return;
        }

        GUIDComponent guidComponent = present.GetGUIDComponent();
        if (guidComponent)
        {
            Guid presentGuid = guidComponent.GetGUID();
            SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
            persistentData.MiscData.LockPresent(presentGuid);
        }
        this.OnPresentUnlockedChanged();
    }

    /// <summary>
    /// Clears every recorded present for the local player and then reruns the reward check.
    /// </summary>
    public void LockAllPresents()
    {
        if (!this.playerController)
        {
            return;
        }

        if (!this.playerController.IsLocal())
        {
            return;
        }

        SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
        persistentData.MiscData.LockAllPresents();

        this.OnPresentUnlockedChanged();
    }

    /// <summary>
    /// Non-local players always get false, because presents are tracked only for the local player.
    /// </summary>
    public bool IsPresentUnlocked(Present present)
    {
        if (!present || !this.playerController)
        {
            return false;
        }

        if (!this.playerController.IsLocal())
        {
            return false;
        }

        GUIDComponent guidComponent = present.GetGUIDComponent();
        if (guidComponent && this.playerController.GetPlayerPersistentData() != null)
        {
            Guid presentGuid = guidComponent.GetGUID();
            return this.playerController.GetPlayerPersistentData().MiscData.IsPresentUnlocked(presentGuid);
        }

        return false;
    }


    public bool IsPresentUnlocked(Guid presentGUID)
    {
        if (!this.playerController)
        {
            return false;
        }

        if (!this.playerController.IsLocal())
        {
            return false;
        }

        // Short-circuits to false when save data is missing.
        return this.playerController.GetPlayerPersistentData() != null && this.playerController.GetPlayerPersistentData().MiscData.IsPresentUnlocked(presentGUID);
    }

    /// <summary>
    /// An asset that ClothingManager cannot resolve becomes null, which the overload below answers
    /// with false.
    /// </summary>
    public bool IsClothingUnlocked(AssetReference clothingPiece)
    {
        return this.IsClothingUnlocked(UnitySingleton<ClothingManager>.Instance.GetClothingReference(clothingPiece));
    }

    /// <summary>
    /// Looks only in the list for the reference's selection type and matches by clothingGuid.
    /// </summary>
    public bool IsClothingUnlocked(ClothingAssetReference clothingPiece)
    {
        if (clothingPiece == null)
        {
            return false;
        }

        if (!this.playerController || this.playerController.GetPlayerPersistentData() == null || this.playerController.GetPlayerPersistentData().WardrobeData == null)
        {
            return false;
        }

        List<ClothingPieceData> unlockedClothing = this.playerController.GetPlayerPersistentData().WardrobeData.GetUnlockedClothingData(clothingPiece.selectionType);
        if (unlockedClothing != null && unlockedClothing.Exists((ClothingPieceData x) => x.IsClothingPiece(clothingPiece.clothingGuid)) == true)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Converts the saved entries of one selection type back to asset references. Entries
    /// ClothingManager cannot resolve are skipped.
    /// </summary>
    public List<ClothingAssetReference> GetAllUnlockedClothing(ClothingSelectionType selectionType)
    {
        List<ClothingAssetReference> clothing = new List<ClothingAssetReference>();
        if (!this.playerController || this.playerController.GetPlayerPersistentData() == null || this.playerController.GetPlayerPersistentData().WardrobeData == null)
        {
            return clothing;
        }

        List<ClothingPieceData> unlockedClothing = this.playerController.GetPlayerPersistentData().WardrobeData.GetUnlockedClothingData(selectionType);
        foreach (ClothingPieceData clothingPieceData in unlockedClothing)
        {
            ClothingAssetReference assetReference = UnitySingleton<ClothingManager>.Instance.GetClothingReference(clothingPieceData.clothingPrefabGUID);
            if (assetReference != null)
            {
                clothing.Add(assetReference);
            }
        }

        return clothing;
    }

    /// <summary>
    /// Collects unlocked clothing from hats, tops, bottoms and outfits, in that order, into one
    /// list. Unresolvable entries are skipped.
    /// </summary>
    public List<ClothingAssetReference> GetAllUnlockedClothing()
    {
        List<ClothingAssetReference> clothing = new List<ClothingAssetReference>();
        if (!this.playerController || this.playerController.GetPlayerPersistentData() == null || this.playerController.GetPlayerPersistentData().WardrobeData == null)
        {
            return clothing;
        }

        foreach (ClothingPieceData clothingPieceData in this.playerController.GetPlayerPersistentData().WardrobeData.WardrobeHats)
        {
            ClothingAssetReference assetReference = UnitySingleton<ClothingManager>.Instance.GetClothingReference(clothingPieceData.clothingPrefabGUID);
            if (assetReference != null)
            {
                clothing.Add(assetReference);
            }
        }

        foreach (ClothingPieceData clothingPieceData in this.playerController.GetPlayerPersistentData().WardrobeData.WardrobeTops)
        {
            ClothingAssetReference assetReference = UnitySingleton<ClothingManager>.Instance.GetClothingReference(clothingPieceData.clothingPrefabGUID);
            if (assetReference != null)
            {
                clothing.Add(assetReference);
            }
        }

        foreach (ClothingPieceData clothingPieceData in this.playerController.GetPlayerPersistentData().WardrobeData.WardrobeBottoms)
        {
            ClothingAssetReference assetReference = UnitySingleton<ClothingManager>.Instance.GetClothingReference(clothingPieceData.clothingPrefabGUID);
            if (assetReference != null)
            {
                clothing.Add(assetReference);
            }
        }

        foreach (ClothingPieceData clothingPieceData in this.playerController.GetPlayerPersistentData().WardrobeData.WardrobeOutfits)
        {
            ClothingAssetReference assetReference = UnitySingleton<ClothingManager>.Instance.GetClothingReference(clothingPieceData.clothingPrefabGUID);
            if (assetReference != null)
            {
                clothing.Add(assetReference);
            }
        }

        return clothing;
    }

    /// <summary>
    /// Same check as the ClothingAssetReference overload, but matching by the piece itself instead
    /// of a GUID.
    /// </summary>
    public bool IsClothingUnlocked(ClothingPiece clothingPiece)
    {
        if (!this.playerController || this.playerController.GetPlayerPersistentData() == null || this.playerController.GetPlayerPersistentData().WardrobeData == null || !clothingPiece)
        {
            return false;
        }

        List<ClothingPieceData> unlockedClothing = this.playerController.GetPlayerPersistentData().WardrobeData.GetUnlockedClothingData(clothingPiece.GetClothingSelectionType());
        if (unlockedClothing != null && unlockedClothing.Exists((ClothingPieceData x) => x.IsClothingPiece(clothingPiece)) == true)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Both overloads forward the piece's selection type and GUID. The argument itself is
    /// dereferenced without a null check.
    /// </summary>
    public ClothingPieceData? GetClothingData(ClothingAssetReference clothingPiece)
    {
        return this.GetClothingData(clothingPiece.selectionType, clothingPiece.clothingGuid);
    }

    public ClothingPieceData? GetClothingData(ClothingPiece clothingPiece)
    {
        return this.GetClothingData(clothingPiece.GetClothingSelectionType(), clothingPiece.GetGuid());
    }

    /// <summary>
    /// Returns the first saved entry of the selection type whose GUID matches, or null when none
    /// matches or data is missing.
    /// </summary>
    public ClothingPieceData? GetClothingData(ClothingSelectionType selectionType, Guid clothingGuid)
    {
        if (!this.playerController || this.playerController.GetPlayerPersistentData() == null || this.playerController.GetPlayerPersistentData().WardrobeData == null)
        {
            return null;
        }

        List<ClothingPieceData> unlockedClothingData = this.playerController.GetPlayerPersistentData().WardrobeData.GetUnlockedClothingData(selectionType);
        if (unlockedClothingData != null)
        {
            for (int i = 0; i < unlockedClothingData.Count; ++i)
            {
                if (unlockedClothingData[i].IsClothingPiece(clothingGuid))
                {
                    return unlockedClothingData[i];
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Dereferences playerController without checking it. Returns false when save data is missing.
    /// </summary>
    public bool IsHouseUnlocked(Scene scene, Guid houseGUID)
    {
        SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
        return persistentData != null && persistentData.HousesData.ContainsHouse(scene, houseGUID);
    }

    /// <summary>
    /// Checks against the scene that is active at the time of the call, not necessarily the house's
    /// own scene.
    /// </summary>
    public bool IsHouseUnlocked(BuyableHouse house)
    {
        if (house == null)
        {
            return false;
        }

        return this.IsHouseUnlocked(SceneManager.GetActiveScene(), house.GetHouseGUID());
    }

    public int GetHousesUnlockedCount()
    {
        return this.GetHousesUnlockedCount(SceneManager.GetActiveScene());
    }

    /// <summary>
    /// A scene with no list counts as zero houses.
    /// </summary>
    public int GetHousesUnlockedCount(Scene scene)
    {
        SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
        if (persistentData != null)
        {
            List<Guid> guids = persistentData.HousesData.GetHouses(scene);
            if (guids != null)
            {
                return guids.Count;
            }
        }
        return 0;
    }

    /// <summary>
    /// Counts are computed by PresentManager from the saved presentsUnlocked data. Returns 0 when
    /// any link in that chain is missing.
    /// </summary>
    public int GetUnlockedPresentCountInActiveScene()
    {
        if (this.playerController)
        {
            SavePlayerPersistentData savePlayerPersistentData = this.playerController.GetPlayerPersistentData();
            if (savePlayerPersistentData != null && savePlayerPersistentData.MiscData != null)
            {
                PresentManager presentManager = UnitySingleton<PresentManager>.Instance;
                if (presentManager)
                {
                    return presentManager.GetUnlockedPresentCount(savePlayerPersistentData.MiscData.presentsUnlocked);
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Returns 0, the ushort default, when controller, save data or misc data is missing.
    /// </summary>
    public ushort GetWobblyStat(WobblyPlayerStat playerStat)
    {
        if (this.playerController)
        {
            SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
            if (persistentData != null)
            {
                PlayerMiscData playerMiscData = persistentData.MiscData;
                if (playerMiscData != null)
                {
                    return playerMiscData.GetWobblyStat(playerStat);
                }
            }
        }

        return default;
    }

    /// <summary>
    /// Local player only. After writing the stat it calls OnStatChanged, which may grant rewards
    /// and show a counter.
    /// </summary>
    public void SetWobblyStat(WobblyPlayerStat playerStat, ushort stat)
    {
        if (this.playerController && this.playerController.IsLocal())
        {
            SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
            if (persistentData != null)
            {
                PlayerMiscData playerMiscData = persistentData.MiscData;
                if (playerMiscData != null)
                {
                    playerMiscData.SetWobblyStat(playerStat, stat);
                    this.OnStatChanged(playerStat, playerMiscData);
                }
            }
        }
    }

    /// <summary>
    /// Both out values are set to zero first, so they are defined even on early exit.
    /// </summary>
    public bool HasUnlockedAllPresentsInActiveScene(out int currentCount, out int outOfCount)
    {
        currentCount = 0;
        outOfCount = 0;
        if (this.playerController)
        {
            SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
            if (persistentData != null && persistentData.MiscData != null)
            {
                PresentManager presentManager = UnitySingleton<PresentManager>.Instance;
                if (presentManager)
                {
                    // Both counts are assigned inside the comparison. For example, 12 of 30 gives
                    // false with currentCount 12 and outOfCount 30, and with no presents at all 0
                    // equals 0 gives true.
                    return (currentCount = presentManager.GetUnlockedPresentCount(persistentData.MiscData.presentsUnlocked)) == (outOfCount = presentManager.GetAllPresentCount());
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the house for the last GUID in the active scene's list, or null when the list is
    /// empty or missing.
    /// </summary>
    public BuyableHouse GetLastHouseBrought()
    {
        BuyableHouse buyableHouse = null;
        if (this.playerController)
        {
            SavePlayerPersistentData persistentData = this.playerController.GetPlayerPersistentData();
            if (persistentData != null)
            {
                List<Guid> houses = persistentData.HousesData.GetHouses(SceneManager.GetActiveScene());
                if (houses != null && houses.Count > 0)
                {
                    buyableHouse = UnitySingleton<BuyableHouseManager>.Instance.GetHouse(houses[houses.Count - 1]);
                }
            }
        }
        return buyableHouse;
    }

    /// <summary>
    /// On the owner, restores default clothing, saved presents, the present reward check and an
    /// initial stat pass. On the server, replays saved houses.
    /// </summary>
    private void OnPersistentDataLoaded(PlayerController playerController, SavePlayerPersistentData data)
    {
        if (this.networkObject.IsOwner())
        {
            // Default clothing is unlocked after PersistentContentManager finishes loading,
            // possibly after this method returns.
            this.UnlockNoneClothes();
            if (UnitySingleton<PresentManager>.Instance)
            {
                UnitySingleton<PresentManager>.Instance.UnlockSavedPresents(playerController);
            }

            this.OnPresentUnlockedChanged();

            PlayerMiscData playerMiscData = data.MiscData;
            if (playerMiscData != null)
            {
                // bInital set to true makes OnStatChanged do nothing, so loading saved stats never
                // grants counter rewards or shows counters.
                this.OnStatChanged(WobblyPlayerStat.None, playerMiscData, true);
            }
        }

        // Only the server replays houses. It notifies BuyableHouseManager and listeners without
        // changing data or sending RPCs.
        if (this.networkObject.IsServer())
        {
            this.HandlePlayerPersistentHousesUnlocked(data);
        }
    }

    /// <summary>
    /// Converts present progress to a percentage for presentRewardData.CheckUnlock. For example, 12
    /// of 30 presents gives 40.
    /// </summary>
    private void OnPresentUnlockedChanged()
    {
        if (presentRewardData)
        {
            int currentCount, outOfCount;
            HasUnlockedAllPresentsInActiveScene(out currentCount, out outOfCount);
            float percent = ( (float)currentCount / (float)outOfCount) * 100f;
            presentRewardData.CheckUnlock(percent, playerController);
        }
    }

    /// <summary>
    /// Reacts to a single stat change. Snowman and candy cane stats grant their special reward when
    /// the new value is a multiple of 10, and these three stats also show their counter.
    /// </summary>
    private void OnStatChanged(WobblyPlayerStat playerStat, PlayerMiscData miscData, bool bInital = false)
    {
        if (!bInital)
        {
            switch (playerStat)
            {
                case WobblyPlayerStat.SnowmanDestroyed:
                    // For example, a tenth or twentieth destroyed snowman triggers the snowman
                    // counter reward, while a ninth does not.
                    if (miscData.GetWobblyStat(WobblyPlayerStat.SnowmanDestroyed) % 10 == 0)
                    {
                        StaticRewardData staticData = UnitySingleton<PersistentContentManager>.Instance.GetStaticRewardData();
                        if (staticData)
                        {
                            SpecialCounterRewardData specialCounter = staticData.GetSnowmanCounterRewardData();
                            if (specialCounter)
                            {
                                specialCounter.Unlock(this.playerController);
                            }
                        }
                    }
                    this.ShowCounter(PromptCounterType.Snowman);
                    break;
                // This stat only shows its counter. The 25 and 50 totals are chosen in
                // ShowCounter.
                case WobblyPlayerStat.ToxicWasteBarrelsFed:
                    this.ShowCounter(PromptCounterType.ToxicWasteBarrelsFed);
                    break;
                case WobblyPlayerStat.CandyCanes:
                    if (miscData.GetWobblyStat(WobblyPlayerStat.CandyCanes) % 10 == 0)
                    {
                        StaticRewardData staticData = UnitySingleton<PersistentContentManager>.Instance.GetStaticRewardData();
                        if (staticData)
                        {
                            SpecialCounterRewardData specialCounter = staticData.GetCandyCanesCounterRewardData();
                            if (specialCounter)
                            {
                                specialCounter.Unlock(this.playerController);
                            }
                        }
                    }
                    this.ShowCounter(PromptCounterType.CandyCanes);
                    break;
            }
        }
    }

    /// <summary>
    /// Raises the unlock events for each house saved in the active scene, leaving the save data
    /// unchanged.
    /// </summary>
    private void HandlePlayerPersistentHousesUnlocked(SavePlayerPersistentData data)
    {
        // Unlock all houses
        List<Guid> guids = data.HousesData.GetHouses(SceneManager.GetActiveScene());
        if (guids != null)
        {
            foreach (Guid guid in guids)
            {
                this.OnHouseUnlocked(SceneManager.GetActiveScene(), guid);
            }
        }
    }

    /// <summary>
    /// Raises the lock events for each house saved in the active scene, also without removing
    /// anything from the save data.
    /// </summary>
    private void HandlePlayerPersistentHousesLock(SavePlayerPersistentData data)
    {
        if (data != null)
        {
            List<Guid> guids = data.HousesData.GetHouses(SceneManager.GetActiveScene());
            if (guids != null)
            {
                foreach (Guid guid in guids)
                {
                    this.OnHouseLocked(SceneManager.GetActiveScene(), guid);
                }
            }
        }
    }

    /// <summary>
    /// Notifies BuyableHouseManager first and then the onHouseUnlocked listeners.
    /// </summary>
    private void OnHouseUnlocked(Scene scene, Guid houseGUID)
    {
        UnitySingleton<BuyableHouseManager>.Instance.HouseUnlocked(this.playerController, houseGUID);

        this.onHouseUnlocked?.Invoke(scene, houseGUID);
    }

    private void OnHouseLocked(Scene scene, Guid houseGUID)
    {
        // The manager is used only if it still exists, because this path also runs from OnDestroy.
        if (UnitySingleton<BuyableHouseManager>.InstanceExists == true)
        {
            UnitySingleton<BuyableHouseManager>.Instance.HouseSold(this.playerController, houseGUID);
        }

        this.onHouseLocked?.Invoke(scene, houseGUID);
    }

    /// <summary>
    /// When this component is destroyed, every saved house in the active scene is reported as sold.
    /// The houses stay in the save data.
    /// </summary>
    private void OnDestroy()
    {
        if (this.playerController)
        {
            this.HandlePlayerPersistentHousesLock(this.playerController.GetPlayerPersistentData());
        }
    }


    /// <summary>
    /// Server-side handler for the owner's lock request. Calls that arrive on a non-server peer are
    /// ignored.
    /// </summary>
    private void ServertHouseLock(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!this.networkObject.IsServer())
        {
            return;
        }

        // Only the GUID travels in the RPC, so the house is always looked up in the receiver's
        // active scene.
        Guid houseGuid = reader.ReadGUID();
        this.LockHouse(SceneManager.GetActiveScene(), houseGuid);
    }

    /// <summary>
    /// Server-side handler for the owner's unlock request. It runs the full UnlockHouse path,
    /// including the house limit check.
    /// </summary>
    private void ServerHouseUnlock(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!this.networkObject.IsServer())
        {
            return;
        }

        Guid houseGuid = reader.ReadGUID();
        this.UnlockHouse(SceneManager.GetActiveScene(), houseGuid);
    }

    /// <summary>
    /// Owner-side handler for an unlock sent by the server. It is ignored on peers that do not own
    /// this player.
    /// </summary>
    private void ClientHouseUnlock(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!this.networkObject.IsOwner())
        {
            return;
        }

        Guid houseGuid = reader.ReadGUID();
        this.UnlockHouse(SceneManager.GetActiveScene(), houseGuid);
    }

    /// <summary>
    /// Owner-side handler for a lock sent by the server. It removes the house from the owner's save
    /// data in the active scene.
    /// </summary>
    private void ClientHouseLock(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!this.networkObject.IsOwner())
        {
            return;
        }

        Guid houseGuid = reader.ReadGUID();
        this.LockHouse(SceneManager.GetActiveScene(), houseGuid);
    }
}
