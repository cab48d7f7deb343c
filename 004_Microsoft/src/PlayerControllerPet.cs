/*
 * Manages a player's single active pet across the network. The local player picks a pet from its
 * saved slots and sends an RPC to the server. The server spawns the pet prefab owned by the same
 * connection, destroys the previous pet and broadcasts the new pet's network ID, so every client
 * stores it as activePet. Loaded persistent data drives unlock checks, achievements and the first
 * spawn; a list of handles can suppress the pet, and the server can send the pet into the bed of a
 * bought house. On the owner, each frame decides whether to offer the flourish hint when the
 * player faces a nearby pet.
 */
using HawkNetworking;
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

[DisallowMultipleComponent(), RequireComponent(typeof(PlayerController))]
public class PlayerControllerPet : MonoBehaviour
{
    public const int MaxPets = 3;
    public const int MaxNameCharacters = 15;

    private const string Rewired_FlourishID = "Character_Special_02";
    private const float Flourish_InputDistance = 4f;

    /// <summary>
    /// RPC ids assigned in RegisterRPCs; they stay zero until the PlayerController invokes that
    /// callback.
    /// </summary>
    byte RPC_SERVER_SET_ACTIVE_PET;
    byte RPC_CLIENT_ON_PET_SPAWNED;

    PlayerController playerController;
    PlayerControllerInputManager playerControllerInputManager;
    PlayerControllerInputHint playerControllerInputHint;
    PlayerControllerInteractor playerControllerInteractor;

    /// <summary>
    /// Set in NetworkStart; until then Update, SetPet and the public setters return early.
    /// </summary>
    HawkNetworkObject networkObject;

    Pet activePet;
    SavePlayerPersistentData persistentData;

    /// <summary>
    /// Handle of the running bed coroutine, so SetActivePetInBed can stop it before starting
    /// another and only one bed attempt runs at a time.
    /// </summary>
    Coroutine petInHouseBedCoroutine;

    /// <summary>
    /// Objects that currently forbid a pet; the pet is removed while this list is non-empty. The
    /// same handle may be added more than once, and each add needs a matching allowed call to be
    /// removed.
    /// </summary>
    List<object> notAllowedPetHandles = new List<object>();

    Rewired.Player player;
    /// <summary>
    /// Integer action id resolved from Rewired_FlourishID in Awake and used for GetButtonDown; the
    /// hint calls take the string name instead.
    /// </summary>
    int rewired_FlourishID;

    /// <summary>
    /// Hooks into the PlayerController's network start, RPC registration and persistent data
    /// events, so the rest of this component runs from those callbacks.
    /// </summary>
    private void Awake()
    {        

        // Get our player controller
        playerController = GetComponent<PlayerController>();
        if(playerController)
        {
            playerController.networkStart.AddCallback(NetworkStart);
            playerController.registerRPCs.AddCallback(RegisterRPCs);
            playerController.onPersistentDataLoaded += OnPersistentDataLoaded;
        }

        // Get our input manager and see if we already have a player
        playerControllerInputManager = GetComponent<PlayerControllerInputManager>();
        if (playerControllerInputManager)
        {
            if (playerControllerInputManager.GetRewiredPlayer() != null)
            {
                OnRewiredPlayerAssigned(playerControllerInputManager.GetRewiredPlayer());
            }

            // Assign new player controllers as they come in
            playerControllerInputManager.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;
        }

        playerControllerInputHint = GetComponent<PlayerControllerInputHint>();
        playerControllerInteractor = GetComponent<PlayerControllerInteractor>();
        rewired_FlourishID = ReInput.mapping.GetActionId(Rewired_FlourishID);

    }

    private void OnRewiredPlayerAssigned(Rewired.Player player)
    {
        this.player = player;
    }

    void RegisterRPCs(HawkNetworkObject networkObject)
    {
        // Clients accept the spawn notice only from the server; the server accepts set-active
        // requests from itself or from the owning client.
        RPC_CLIENT_ON_PET_SPAWNED = networkObject.RegisterRPC(ClientOnPetSpawned, RPCValidateMask.Server);
        RPC_SERVER_SET_ACTIVE_PET = networkObject.RegisterRPC(ServerSetActivePet, RPCValidateMask.Server | RPCValidateMask.Owner);
    }

    void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void OnDestroy()
    {
        // The pet is a separate network object, so it is destroyed along with this component when
        // it exists.
        if(activePet && activePet.networkObject != null)
        {
            activePet.networkObject.Destroy();
        }
    }

    void Update()
    {
        // No input handling until NetworkStart has stored the network object.
        if (networkObject == null)
            return;

        // Only the owner of the network object should be able to do any input
        if (networkObject.IsOwner())
        {
            UpdatePetInput();
        }
    }

    /// <summary>
    /// Decides each frame whether to offer the flourish hint; the hint is added or removed on every
    /// call, so it disappears as soon as any condition fails.
    /// </summary>
    void UpdatePetInput()
    {
        // Set only when input is free, the pet may flourish and the pet is near and in front of
        // the character.
        bool bBatPushAllowed = false;

        if (player != null && activePet && playerControllerInteractor)
        {
            if (!playerControllerInteractor.HasEnteredAction() && playerControllerInputManager.IsGameplayInputEnabled())
            {
                PetMovement petMovement = activePet.GetPetMovement();
                if (petMovement && petMovement.IsPetAllowedToFlourish())
                {
                    Transform playerCharacterTransform = playerController.GetPlayerTransform();
                    if (playerCharacterTransform)
                    {
                        // dirToPet is not normalized, so its dot with the unit forward is the
                        // pet's distance ahead of the character. A pet 2 units straight ahead
                        // gives 2 and passes, since 2 is also under 4. A pet 2 units to the side
                        // gives 0, and one 0.5 ahead gives 0.5; both are refused by the 0.8
                        // minimum.
                        Vector3 dirToPet = activePet.transform.position - playerCharacterTransform.position;

                        // Player Controller camera rotates the character transform so we can instead use the 
                        // character forward as our should see forward
                        if(Vector3.Dot(dirToPet, playerCharacterTransform.forward) >= 0.8f
                        && dirToPet.magnitude < Flourish_InputDistance)
                        {
                            bBatPushAllowed = true;
                        }
                    }
                }
            }
        }

        // Add hint
        if (playerControllerInputHint)
        {
            if (bBatPushAllowed)
            {
                // The hint text comes from the InputHints string table; OnInteractPet is the
                // callback the hint system invokes with the Rewired player.
                string hint = LocalizationSettings.StringDatabase.GetLocalizedString("InputHints", "InputHint_Pet_Interact");
                playerControllerInputHint.AddHint(this, Rewired_FlourishID, hint, OnInteractPet);
            }
            else
            {
                playerControllerInputHint.RemoveHint(this, Rewired_FlourishID);
            }
        }
    }

    /// <summary>
    /// Runs from the input hint. It re-checks gameplay input and requires a button press on this
    /// frame before triggering the flourish.
    /// </summary>
    void OnInteractPet(InputHintData hintData, Rewired.Player player)
    {
        if (playerControllerInputManager.IsGameplayInputEnabled() &&
            player.GetButtonDown(rewired_FlourishID) &&
            activePet)
        {
            PetMovement petMovement = activePet.GetPetMovement();
            if (petMovement)
            {
                petMovement.TriggerFlourish(true);
            }
        }
    }

    /// <summary>
    /// Runs when the save data arrives. The owner spawns its selected pet only if none exists yet,
    /// and asks for it to be put in the house bed.
    /// </summary>
    void OnPersistentDataLoaded(PlayerController playerController, SavePlayerPersistentData persistentData)
    {
        this.persistentData = persistentData;
        OnPetUnlockedChanged();

        if (networkObject.IsOwner())
        {
            if(!activePet)
            {
                SpawnActivePet(true);
            }
        }
    }

    /// <summary>
    /// Only the local player checks whether the ghost pet from the misc data is unlocked and, if
    /// so, unlocks the matching achievement. It runs on load and after each unlock or lock that
    /// changed state.
    /// </summary>
    void OnPetUnlockedChanged()
    {
        // check if we unlocked the ghost pet
        if (playerController && playerController.IsLocal())
        {
            MiscDataScriptableObject miscData = UnitySingleton<PersistentContentManager>.Instance.GetMiscData();
            if (miscData)
            {
                PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
                if (playerControllerUnlocker.IsPetUnlocked(miscData.GetGhostPet()))
                {
                    AchievementManager.Instance.UnlockAchievement(WobblyAchievement.UNLOCK_GHOST_PET, playerController);
                }
            }
        }
    }

    /// <summary>
    /// Shared end point for a spawned pet on server and clients: stores it, grants the first-pet
    /// achievement locally and sets the pet up for this controller.
    /// </summary>
    void OnPetSpawned(Pet pet)
    {
        activePet = pet;

        if (playerController && playerController.IsLocal())
        {
            AchievementManager.Instance.UnlockAchievement(WobblyAchievement.BUY_FIRST_PET, playerController);
        }

        pet.Setup(playerController);

        // If a handle forbade the pet while it was spawning, removal is requested straight away.
        if (notAllowedPetHandles.Count > 0 && activePet)
        {
            DestroyActivePet();
        }
    }

    /// <summary>
    /// Owner only; writes data into the given slot of the save data. The pet reference is only
    /// checked for null, and nothing is spawned here.
    /// </summary>
    public void SetPetSlot(int slotIndex, PetAssetReference pet, PetData? data)
    {
        if (networkObject != null && networkObject.IsOwner())
        {
            if (pet == null)
                return;

            if (persistentData != null)
            {
                persistentData.PetData.SetPetData(slotIndex, data);
            }
        }
    }

    public void UnlockPet(UnityEngine.AddressableAssets.AssetReference petPrefab)
    {
        PetAssetReference petAssetReference = UnitySingleton<PetManager>.Instance.GetPetPrefab(petPrefab);
        if (persistentData != null && petAssetReference != null)
        {
            // UnlockPet returns true only when the unlocked state changed, so the achievement
            // check and the log run once per real change; LockPet below works the same way.
            if (persistentData.PetData.UnlockPet(petAssetReference.GetGuid()))
            {
                OnPetUnlockedChanged();
                Debug.Log($"Pet Unlocked: {petAssetReference.GetPetName()}");
            }
        }
    }

    public void LockPet(UnityEngine.AddressableAssets.AssetReference petPrefab)
    {
        PetAssetReference petAssetReference = UnitySingleton<PetManager>.Instance.GetPetPrefab(petPrefab);
        if (persistentData != null && petAssetReference != null)
        {
            if (persistentData.PetData.LockPet(petAssetReference.GetGuid()))
            {
                OnPetUnlockedChanged();
                Debug.Log($"Pet Locked: {petAssetReference.GetPetName()}");
            }
        }
    }

    /// <summary>
    /// The three overloads resolve a Guid and answer false when the reference is missing, unknown
    /// to PetManager, or the save data is not loaded yet.
    /// </summary>
    public bool IsPetUnlocked(UnityEngine.AddressableAssets.AssetReference petPrefab)
    {
        if(petPrefab == null || !petPrefab.RuntimeKeyIsValid())
            return false;

        PetAssetReference petAssetReference = UnitySingleton<PetManager>.Instance.GetPetPrefab(petPrefab);
        if (petAssetReference != null)
        {
            Guid petGuid = petAssetReference.GetGuid();
            if (persistentData != null)
            {
                return persistentData.PetData.IsUnlocked(petGuid);
            }
        }
        return false;
    }

    public bool IsPetUnlocked(PetAssetReference petReference)
    {
        if (petReference != null)
        {
            Guid petGuid = petReference.GetGuid();
            if (persistentData != null)
            {
                return persistentData.PetData.IsUnlocked(petGuid);
            }
        }

        return false;
    }

    public bool IsPetUnlocked(Pet pet)
    {
        if (pet == null)
            return false;

        Guid petGuid = pet.GetGuid();
        return persistentData != null && persistentData.PetData.IsUnlocked(petGuid);
    }

    /// <summary>
    /// Server side. Waits for scenes and the house, then asks the pet bed in the chosen house to
    /// take this player's pet. With bUseOverrideHouse set, a null overrideHouse ends the coroutine
    /// at once; otherwise the last bought house is used.
    /// </summary>
    IEnumerator PetInHouseBedCoroutine(Pet petInstance, BuyableHouse overrideHouse = null, bool bUseOverrideHouse = false)
    {
        if (!overrideHouse && bUseOverrideHouse)
            yield break;

        // The half-second pause is followed by a second readiness check, so loading that starts
        // during the pause is also waited for.
        yield return WaitForHouseReady();


        // try and find the pet in bed
        yield return new WaitForSeconds(0.5f);
        yield return WaitForHouseReady();

        PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
        if (playerControllerUnlocker)
        {
            BuyableHouse lastHouseBrought = null;
            if (bUseOverrideHouse)
            {
                lastHouseBrought = overrideHouse;
            }
            else
            {
                lastHouseBrought = playerControllerUnlocker.GetLastHouseBrought();
            }

            if (lastHouseBrought)
            {
                // Find pet bed in house
                List<BuyableHouseProp> props = lastHouseBrought.GetHouseProps();
                // The first prop carrying a PetBedActionInteract is taken as the bed; null props
                // are skipped.
                BuyableHouseProp bedProp = props.Find(x => x && x.GetComponent<PetBedActionInteract>());
                if (bedProp)
                {
                    HawkNetworkBehaviour networkBehaviour = bedProp.GetComponent<HawkNetworkBehaviour>();
                    if (networkBehaviour)
                    {
                        // The bed is used only after its network object exists; bedProp is checked
                        // again afterwards because it may have been destroyed during the wait.
                        yield return new WaitUntil(() => networkBehaviour && networkBehaviour.networkObject != null);

                        if (bedProp)
                        {
                            PetBedActionInteract petBedActionInteract = bedProp.GetComponent<PetBedActionInteract>();
                            if (petBedActionInteract)
                            {
                                petBedActionInteract.RequestEnter(playerController);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Server only; any earlier bed attempt is stopped so only the latest one runs.
    /// </summary>
    public void SetActivePetInBed(BuyableHouse overrideHouse = null, bool bUseOverrideHouse = false)
    {
        if (networkObject == null)
            return;

        if(!networkObject.IsServer())
        {
            Debug.LogError("Only the server can put the pet in the bed");
            return;
        }        

        if (petInHouseBedCoroutine != null)
            StopCoroutine(petInHouseBedCoroutine);

        petInHouseBedCoroutine = StartCoroutine(PetInHouseBedCoroutine(activePet, overrideHouse, bUseOverrideHouse));
    }

    /// <summary>
    /// Resolves a prefab Guid to its asset. An unknown Guid is passed on as a null prefab, which
    /// removes the current pet.
    /// </summary>
    void ServerSetActivePet(Guid petPrefabGuid, PetData? petData, Action<Pet> onPetSpawned, bool bTryPutInHouseBed = false)
    {
        PetAssetReference petReference = UnitySingleton<PetManager>.Instance.GetPetPrefab(petPrefabGuid);
        if (petReference != null)
        {
            AssetReference petPrefab = petReference.prefab;
            ServerSetActivePet(petPrefab, petData, onPetSpawned, bTryPutInHouseBed);
        }
        else
        {
            // Destroy the active pet
            ServerSetActivePet((AssetReference)null, petData, onPetSpawned, bTryPutInHouseBed);
        }
    }

    /// <summary>
    /// Spawns the pet at the character's position, or with no position when there is no character,
    /// and gives it the same owner as this player's network object.
    /// </summary>
    void ServerSetActivePet(AssetReference petPrefab, PetData? petData, Action<Pet> onPetSpawned, bool bTryPutInHouseBed = false)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        Vector3? spawnPosition = null;
        if (playerController)
        {
            Transform playerTransform = playerController.GetPlayerTransform();
            if (playerTransform)
            {
                spawnPosition = playerTransform.position;
            }
        }

        if (petPrefab != null && petPrefab.RuntimeKeyIsValid())
        {
            // The old pet is destroyed inside the spawn callback, so the current pet stays until
            // the new one exists.
            NetworkPrefab.SpawnNetworkPrefab(petPrefab, (spawnedBehaviour) =>
            {
                // Destroy the old pets
                if (activePet)
                {
                    activePet.networkObject.Destroy();
                }

                // Assign this pet to us
                Pet pet = spawnedBehaviour as Pet;
                if (pet)
                {
                    if (petData != null)
                    {
                        pet.SetPetData(petData.Value);
                    }

                    OnPetSpawned(pet);
                    // The server applies the pet locally, then sends its network ID to all
                    // receivers; clients resolve it in ClientOnPetSpawned.
                    onPetSpawned?.Invoke(pet);

                    this.networkObject.SendRPC(RPC_CLIENT_ON_PET_SPAWNED, true, RPCRecievers.All, pet.networkObject.GetNetworkID());

                    if (bTryPutInHouseBed)
                    {
                        SetActivePetInBed(null, false);
                    }
                }
            }, spawnPosition, null, networkObject.GetOwner());
        }
        else
        {
            //Destroy the current active pet
            if (activePet)
            {
                activePet.networkObject.Destroy();
            }
        }
    }

    /// <summary>
    /// The server has already run OnPetSpawned and returns. Clients wait until the pet's network
    /// object is known locally before storing it.
    /// </summary>
    void ClientOnPetSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        uint networkID = reader.ReadUInt32();
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<Pet>(networkID, OnPetSpawned));
    }

    /// <summary>
    /// RPC handler for SetPet. The read order must match SetPet's payload: valid flag, bed flag,
    /// then Guid and serialized PetData only when valid.
    /// </summary>
    void ServerSetActivePet(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
            return;

        bool bValidPet = reader.ReadBoolean();
        bool bTryPutInBed = reader.ReadBoolean();
        if (bValidPet)
        {
            Guid petGuid = reader.ReadGUID();
            PetData petData = reader.ReadBytesAndSize().Deserialize<PetData>();

            // The Guid is resolved only after PersistentContentManager reports its content loaded.
            UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() =>
            {
                ServerSetActivePet(petGuid, petData, null, bTryPutInBed);
            });
        }
        else
        {
            ServerSetActivePet((AssetReference)null, null, null);
        }
    }

    /// <summary>
    /// Local player only. Each disallowing handle is recorded; the pet is destroyed on the first
    /// and respawned only when the last is released. Example: A and B disallow, so A destroys the
    /// pet and B only adds itself. Allowing A leaves B, so nothing happens; allowing B empties the
    /// list and spawns the selected pet. Allowing an unknown handle does nothing.
    /// </summary>
    public void ClientSetAllowedPet(object handle, bool bAllowed, bool bTryPutInHouseBed = false)
    {
        if (!playerController || !playerController.IsLocal())
            return;

        // Remove handle from list
        if (bAllowed)
        {
            if (!notAllowedPetHandles.Remove(handle))
                return;

            if (notAllowedPetHandles.Count > 0)
                return;
        }
        // Add it ot the list
        else
        {
            notAllowedPetHandles.Add(handle);
            if (notAllowedPetHandles.Count > 1)
                return;
        }

        if (bAllowed)
        {
            SpawnActivePet(bTryPutInHouseBed);
        }
        else
        {
            DestroyActivePet();
        }
    }

    /// <summary>
    /// Sends the destroy form of the set-active RPC.
    /// </summary>
    void DestroyActivePet()
    {
        SetPet(null, default, false);
    }

    /// <summary>
    /// Local player only. Spawns whatever slot is selected in the save data, and relies on
    /// OnPersistentDataLoaded having stored persistentData.
    /// </summary>
    void SpawnActivePet(bool bTryPutInHouseBed = false)
    {
        if (playerController && playerController.IsLocal())
        {
            PetData? petData = persistentData.PetData.GetSelectedPet();
            if (petData != null)
            {
                PetAssetReference petReference = UnitySingleton<PetManager>.Instance.GetPetPrefab(petData.Value.guid);
                if (petReference != null)
                {
                    SetPet(petReference, petData.Value, bTryPutInHouseBed);
                }
            }
        }
    }

    /// <summary>
    /// Stores the selected slot in the save data, then requests that slot's pet from the server.
    /// </summary>
    public void SetActivePet(int petSlotIndex)
    {
        if (networkObject == null)
            return;

        if (playerController != null && playerController.IsLocal() && persistentData != null)
        {
            persistentData.PetData.SetSelectedPetIndex(petSlotIndex);
            SpawnActivePet();
        }
    }

    /// <summary>
    /// Reads the slot from the PlayerController's current save data rather than the cached field;
    /// non-local players and missing data give null.
    /// </summary>
    public PetData? GetPetInSlot(int petSlotIndex)
    {
        PetData? petData = null;

        if (playerController && playerController.IsLocal())
        {
            SavePlayerPersistentData persistentData = playerController.GetPlayerPersistentData();
            if (persistentData != null && persistentData.PetData != null)
            {
                petData = persistentData.PetData.GetPet(petSlotIndex);
            }
        }

        return petData;
    }

    /// <summary>
    /// Only the local player sends. The server spawns or destroys in response, so activePet changes
    /// only when the spawn callback or ClientOnPetSpawned runs.
    /// </summary>
    void SetPet(PetAssetReference petPrefab, PetData data, bool bTryPutInHouseBed = false)
    {
        if (networkObject == null)
            return;

        if (playerController != null && playerController.IsLocal())
        {
            if (petPrefab != null)
            {
                // Spawn the pet
                networkObject.SendRPC(RPC_SERVER_SET_ACTIVE_PET, RPCRecievers.Server, true, bTryPutInHouseBed, petPrefab.GetGuid(), data.SerializeNonAlloc());
            }
            else
            {
                // Destroy the active pet
                networkObject.SendRPC(RPC_SERVER_SET_ACTIVE_PET, RPCRecievers.Server, false, false);
            }
        }
    }

    public Pet GetActivePet()
    {
        return activePet;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the wait ends when no WorldManager exists, or when
    /// all async scene loads are done and the WorldManager has loaded its extra scenes.
    /// </summary>
    internal static IEnumerator WaitForHouseReady()
    {
        yield return new WaitUntil(() =>
        {
            WorldManager worldManager = UnitySingleton<WorldManager>.Instance;
            return HawkSceneManager.HasFinishedAllSceneAsyncLoading() &&
                   (worldManager && worldManager.HasLoadedExtraScenes()) ||
                   !worldManager;
        });
    }
}
