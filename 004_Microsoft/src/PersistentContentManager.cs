/*
 * Loads a fixed set of shared game and arcade assets through Addressables, keeps them for the rest
 * of the session and reports when they are ready. Awake starts the Load coroutine, which runs
 * LoadBaseGame and then LoadArcade; each phase issues all its asset requests at once and then
 * waits on every handle. Completed callbacks store the asset, or a component from a loaded prefab,
 * in a private field, or hand the asset to a registry such as ClothingManager or VehicleManager.
 * After both phases and one more frame, bLoaded becomes true and the queued onLoaded callbacks
 * fire once. Getters return null for anything that has not loaded or whose load failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Utils.AssetReference;

[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false, "", false, true)]
public class PersistentContentManager : UnitySingleton<PersistentContentManager>
{
    /// <summary>
    /// Holds callbacks queued by AwaitLoad before loading finishes; Load invokes them and then
    /// clears them.
    /// </summary>
    public Action onLoaded;
    private PlayerController playerControllerPrefab;
    private PlayerCharacter playerCharacterPrefab;
    private PlayerNPCVehicle playerNPCVehiclePrefab;
    private DynamicObject playerNPCDynamicVehiclePrefab;
    private ClothingScriptableObject npcClothingData;
    private StaticRewardData staticRewardData;
    private MiscDataScriptableObject miscData;
    private ClothingScriptableObject unlockDefaultClothing;
    private BaseGameState baseGameState;
    private PointingArrow pointingArrowPrefab;
    private UIPlayerBasedGameplayPlayerCharacterCam gameplayPlayerCharacterCamPrefab;
    private GameplayCamera gameplayCameraPrefab;
    private ModWobblyLife.ModPlayerController defaultModPlayerControllerPrefab;
    private ModdablePlayerController moddablePlayerControllerPrefab;
    private ModWobblyLife.ModPlayerCharacter defaultModPlayerCharacterPrefab;
    private AllArcadeOfficalModesData allArcadeOfficalModesData;
    private WobblyNetworkErrorData errorData;
    /// <summary>
    /// Set only at the end of Load, after both phases, whether or not each asset succeeded.
    /// </summary>
    bool bLoaded;
    protected override void Awake()
    {
        base.Awake();
        // Only the recorded singleton instance, or any instance when none is recorded yet, starts
        // loading; other copies skip it.
        if(!UnitySingleton<PersistentContentManager>.GetRawInstance() || UnitySingleton<PersistentContentManager>.GetRawInstance() == this)
        {
            if(!bLoaded)
                StartCoroutine(Load());
        }
    }

    /// <summary>
    /// Runs onLoaded at once if loading is done; otherwise it is queued and runs once when Load
    /// finishes. Passing null does nothing in either case.
    /// </summary>
    public void AwaitLoad(Action onLoaded)
    {
        if (IsLoaded())
        {
            onLoaded?.Invoke();
        }
        else
        {
            this.onLoaded += onLoaded;
        }
    }
    /// <summary>
    /// Base game loads fully finish before any arcade request is issued.
    /// </summary>
    IEnumerator Load()
    {

        yield return LoadBaseGame();
        yield return LoadArcade();
        // Waits one extra frame after the last arcade handle before setting bLoaded.
        yield return null;
        bLoaded = true;
        onLoaded?.Invoke();
        // Clearing the delegate makes queued callbacks run only once; later AwaitLoad calls see
        // bLoaded and invoke directly.
        onLoaded = null;
    }


    IEnumerator LoadBaseGame()
    {

        // Every request is issued before any yield, so the loads run together and this phase takes
        // about as long as its slowest load, not the sum of all of them.
        AsyncOperationHandle<WobblyNetworkErrorData> errorDataHandle = Addressables.LoadAssetAsync<WobblyNetworkErrorData>("Game/ScriptableObject/Data/WobblyNetworkErrorData.asset");
        // Each callback checks Status and stores nothing on failure, so the matching field stays
        // null.
        errorDataHandle.Completed += OnNetworkErrorDataLoaded;


        // Registered behaviours come from both a game asset and an arcade asset, and both go
        // through OnRegisteredNetworkLoaded.
        AsyncOperationHandle<WobblyNetworkBehavioursData> networkhandle = Addressables.LoadAssetAsync<WobblyNetworkBehavioursData>("Game/RegisteredBehaviours.asset");
        networkhandle.Completed += OnRegisteredNetworkLoaded;


        AsyncOperationHandle<GameObject> controllerHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/Player/Controllers/PlayerController.prefab");
        controllerHandle.Completed += OnPlayerControllerLoaded;

        AsyncOperationHandle<GameObject> characterHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/Player/Characters/PlayerCharacter.prefab");
        characterHandle.Completed += OnPlayerCharacterLoaded;

        AsyncOperationHandle<GameObject> npcVehicleHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/Player/NPC/NPC Vehicle.prefab");
        npcVehicleHandle.Completed += OnPlayerNPCVehicleLoaded;

        AsyncOperationHandle<AllPetsScriptableObject> petHandle = Addressables.LoadAssetAsync<AllPetsScriptableObject>("Game/ScriptableObject/Data/AllPets.asset");
        petHandle.Completed += OnPetsLoaded;

        AsyncOperationHandle<ClothingScriptableObject> npcClothesHandle = Addressables.LoadAssetAsync<ClothingScriptableObject>("Game/ScriptableObject/Data/NPCClothes.asset");
        npcClothesHandle.Completed += OnNPCClothesLoaded;

        AsyncOperationHandle<StaticRewardData> staticRewardHandle = Addressables.LoadAssetAsync<StaticRewardData>("Game/ScriptableObject/Data/StaticRewardData.asset");
        staticRewardHandle.Completed += OnStaticRewardDataLoaded;

        AsyncOperationHandle<MiscDataScriptableObject> miscDataHandle = Addressables.LoadAssetAsync<MiscDataScriptableObject>("Game/ScriptableObject/Data/MiscData.asset");
        miscDataHandle.Completed += OnMiscdDataLoaded;

        AsyncOperationHandle<RewardScriptableObject> rewardHandle = Addressables.LoadAssetAsync<RewardScriptableObject>("Game/ScriptableObject/Data/AllRewards.asset");
        rewardHandle.Completed += OnRewardScriptableObjectLoaded;

        AsyncOperationHandle<ClothingScriptableObject> defaultClothesHandle = Addressables.LoadAssetAsync<ClothingScriptableObject>("Game/ScriptableObject/Data/DefaultClothes.asset");
        defaultClothesHandle.Completed += OnDefaultClothesLoaded;

        AsyncOperationHandle<GameObject> baseGameStateHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/GameState/BaseGameState.prefab");
        baseGameStateHandle.Completed += OnBaseGameStateLoaded;
   
        AsyncOperationHandle<GameObject> pointingArrowHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/Job/PointingArrow.prefab");
        pointingArrowHandle.Completed += OnPointingArrowLoaded;

        AsyncOperationHandle<GameObject> gameplayPlayerCharacterCamPrefabHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/UI/PlayerBasedUI/Gameplay/PlayerCharacterCam.prefab");
        gameplayPlayerCharacterCamPrefabHandle.Completed += OnGameplayPlayerCharacterCamPrefabLoaded;

        AsyncOperationHandle<GameObject> gameplayCameraPrefabHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/Camera/GameplayCamera.prefab");
        gameplayCameraPrefabHandle.Completed += OnGameplayCameraPrefabLoaded;

        AsyncOperationHandle<GameObject> npcDynamicVehiclePrefabHandle = Addressables.LoadAssetAsync<GameObject>("Game/Prefabs/Player/NPC/NPC World Vehicle Rigidbody.prefab");
        npcDynamicVehiclePrefabHandle.Completed += OnNPCVehicleDynamicPrefabLoaded;

        AsyncOperationHandle<AllClothingAssetReferences> allClothingReferencesGroup = Addressables.LoadAssetAsync<AllClothingAssetReferences>("Game/ScriptableObject/Data/AllClothingAssetReferences.asset");
        allClothingReferencesGroup.Completed += OnAllClothingReferencesGroupCompleted;

        AsyncOperationHandle<AllVehiclesAssetReferences> allVehiclesReferencesGroup = Addressables.LoadAssetAsync<AllVehiclesAssetReferences>("Game/ScriptableObject/Data/AllVehiclesAssetReferences.asset");
        allVehiclesReferencesGroup.Completed += OnAllVehiclesReferencesGroupCompleted;

        // Yielding a handle suspends the coroutine until that load completes; the order of these
        // yields does not change when each Completed callback runs.
        yield return errorDataHandle;
        yield return networkhandle;
        yield return controllerHandle;
        yield return characterHandle;
        yield return npcVehicleHandle;
        yield return petHandle;
        yield return npcClothesHandle;
        yield return staticRewardHandle;
        yield return miscDataHandle;
        yield return rewardHandle;
        yield return defaultClothesHandle;
        yield return baseGameStateHandle;
        yield return pointingArrowHandle;
        yield return gameplayPlayerCharacterCamPrefabHandle;
        yield return gameplayCameraPrefabHandle;
        yield return npcDynamicVehiclePrefabHandle;
        yield return allClothingReferencesGroup;
        yield return allVehiclesReferencesGroup;
        
    }
    /// <summary>
    /// A failed load leaves errorData null, and GetErrorData then returns null.
    /// </summary>
    void OnNetworkErrorDataLoaded(AsyncOperationHandle<WobblyNetworkErrorData> handle)
    {
        if(handle.Status == AsyncOperationStatus.Succeeded)
        {
            errorData = handle.Result;
        }
    }

    /// <summary>
    /// Starts only after every LoadBaseGame handle has completed.
    /// </summary>
    IEnumerator LoadArcade()
    {
        AsyncOperationHandle<WobblyNetworkBehavioursData> networkhandle = Addressables.LoadAssetAsync<WobblyNetworkBehavioursData>("Arcade/RegisteredBehaviours.asset");
        networkhandle.Completed += OnRegisteredNetworkLoaded;

        AsyncOperationHandle<AllArcadeOfficalModesData> allArcadeModes = Addressables.LoadAssetAsync<AllArcadeOfficalModesData>("Arcade/ArcadeLobby/ScriptableObject/AllArcadeOfficalModeData.asset");
        allArcadeModes.Completed += OnAllArcadeModesLoaded;

        var defaultModControllerHandle = Addressables.LoadAssetAsync<GameObject>("Arcade/Generic/Prefabs/Player/Controller/ModPlayerController.prefab");
        // These lambdas test the result object instead of Status; with no result, the field keeps
        // its previous value. GetComponent gives null when the prefab lacks the component.
        defaultModControllerHandle.Completed += x=>
        {
            if(x.Result)
                defaultModPlayerControllerPrefab = x.Result.GetComponent<ModWobblyLife.ModPlayerController>();
        };
        var moddableControllerHandle = Addressables.LoadAssetAsync<GameObject>("Arcade/Generic/Prefabs/Player/Controller/ModdablePlayerController.prefab");
        moddableControllerHandle.Completed += x =>
        {
            if (x.Result)
                moddablePlayerControllerPrefab = x.Result.GetComponent<ModdablePlayerController>();
        };

        var defaultModCharacterHandle = Addressables.LoadAssetAsync<GameObject>("Arcade/Generic/Prefabs/Player/Character/ModPlayerCharacter.prefab");
        defaultModCharacterHandle.Completed += x =>
        {
            if (x.Result)
                defaultModPlayerCharacterPrefab = x.Result.GetComponent<ModWobblyLife.ModPlayerCharacter>();
        };


        yield return networkhandle;
        yield return allArcadeModes;
        yield return defaultModControllerHandle;
        yield return moddableControllerHandle;
        yield return defaultModCharacterHandle;
    }

    void OnAllArcadeModesLoaded(AsyncOperationHandle<AllArcadeOfficalModesData> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            allArcadeOfficalModesData = operationHandle.Result;
        }
    }

    /// <summary>
    /// The clothing references are not kept here; they go to the ClothingManager singleton.
    /// </summary>
    void OnAllClothingReferencesGroupCompleted(AsyncOperationHandle<AllClothingAssetReferences> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            ClothingManager.Instance.Set(operationHandle.Result);
        }   
    }
    /// <summary>
    /// The vehicle references are not kept here; they go to the VehicleManager singleton.
    /// </summary>
    void OnAllVehiclesReferencesGroupCompleted(AsyncOperationHandle<AllVehiclesAssetReferences> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            VehicleManager.Instance.Register(operationHandle.Result);
        }
    }

    /// <summary>
    /// Stores the component found on the loaded prefab asset, not on a scene instance; it is null
    /// if the prefab has no GameplayCamera.
    /// </summary>
    void OnGameplayCameraPrefabLoaded(AsyncOperationHandle<GameObject> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            gameplayCameraPrefab = operationHandle.Result.GetComponent<GameplayCamera>();
        }
    }

    void OnGameplayPlayerCharacterCamPrefabLoaded(AsyncOperationHandle<GameObject> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            gameplayPlayerCharacterCamPrefab = operationHandle.Result.GetComponent<UIPlayerBasedGameplayPlayerCharacterCam>();
        }
    }

    void OnPointingArrowLoaded(AsyncOperationHandle<GameObject> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            pointingArrowPrefab = operationHandle.Result.GetComponent<PointingArrow>();
        }
    }
    void OnBaseGameStateLoaded(AsyncOperationHandle<GameObject> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            baseGameState = operationHandle.Result.GetComponent<BaseGameState>();
        }
    }

    /// <summary>
    /// Pet data is only registered and not kept in a field.
    /// </summary>
    void OnPetsLoaded(AsyncOperationHandle<AllPetsScriptableObject> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            operationHandle.Result.Register();
        }
    }
    /// <summary>
    /// Used by both the game load and the arcade load, so Register runs once for each of those
    /// assets that loads successfully.
    /// </summary>
    void OnRegisteredNetworkLoaded(AsyncOperationHandle<WobblyNetworkBehavioursData> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            operationHandle.Result.Register();
        }
    }
    void OnPlayerControllerLoaded(AsyncOperationHandle<GameObject> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            playerControllerPrefab = operationHandle.Result.GetComponent<PlayerController>();
        }
    }

    void OnPlayerCharacterLoaded(AsyncOperationHandle<GameObject> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            playerCharacterPrefab = operationHandle.Result.GetComponent<PlayerCharacter>();
        }
    }

    void OnPlayerNPCVehicleLoaded(AsyncOperationHandle<GameObject> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            playerNPCVehiclePrefab = operationHandle.Result.GetComponent<PlayerNPCVehicle>();
        }
    }

    void OnNPCClothesLoaded(AsyncOperationHandle<ClothingScriptableObject> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            npcClothingData = operationHandle.Result;
        }
    }

    void OnStaticRewardDataLoaded(AsyncOperationHandle<StaticRewardData> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            staticRewardData = operationHandle.Result;
        }
    }

    void OnMiscdDataLoaded(AsyncOperationHandle<MiscDataScriptableObject> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            miscData = operationHandle.Result;
        }
    }

    /// <summary>
    /// Reward data is only registered and not kept in a field.
    /// </summary>
    void OnRewardScriptableObjectLoaded(AsyncOperationHandle<RewardScriptableObject> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            operationHandle.Result.Register();
        }
    }

    /// <summary>
    /// The stored asset backs both UnlockDefaultClothing and GetDefaultClothing.
    /// </summary>
    void OnDefaultClothesLoaded(AsyncOperationHandle<ClothingScriptableObject> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
            unlockDefaultClothing = operationHandle.Result;
        }
    }
    void OnNPCVehicleDynamicPrefabLoaded(AsyncOperationHandle<GameObject> operationHandle)
    {
        if (operationHandle.Status == AsyncOperationStatus.Succeeded)
        {
             playerNPCDynamicVehiclePrefab = operationHandle.Result.GetComponent<DynamicObject>();
        }
    }

    /// <summary>
    /// True once both phases have run, even if some loads failed, so true does not mean every
    /// getter returns a value.
    /// </summary>
    public bool IsLoaded()
    {
        return bLoaded;
    }

    /// <summary>
    /// Logs an error instead of unlocking when the default clothing asset failed to load or has not
    /// loaded yet.
    /// </summary>
    public void UnlockDefaultClothing(PlayerControllerUnlocker unlocker)
    {
        if (unlockDefaultClothing)
        {
            unlockDefaultClothing.Unlock(unlocker);
        }
        else
        {
            Debug.LogError("No default clothing asset");
        }
    }

    /// <summary>
    /// This getter and those below return the stored value as is, which is null until the matching
    /// load has succeeded.
    /// </summary>
    public ModWobblyLife.ModPlayerController GetDefaultModPlayerControllerPrefab()
    {
        return defaultModPlayerControllerPrefab;
    }

    public AllArcadeOfficalModesData GetAllArcadeOfficalModesData()
    {
        return allArcadeOfficalModesData;
    }

    public GameplayCamera GetGameplayCameraPrefab()
    {
        return gameplayCameraPrefab;
    }
    public PlayerController GetDefaultPlayerControllerPrefab()
    {
        return playerControllerPrefab;
    }

    public PlayerCharacter GetDefaultPlayerCharacterPrefab()
    {
        return playerCharacterPrefab;
    }
    public PlayerNPCVehicle GetDefaultPlayerNPCVehiclePrefab()
    {
        return playerNPCVehiclePrefab;
    }

    public ClothingScriptableObject GetNPCClothing()
    {
        return npcClothingData;
    }

    public StaticRewardData GetStaticRewardData()
    {
        return staticRewardData;
    }

    public MiscDataScriptableObject GetMiscData()
    {
        return miscData;
    }

    /// <summary>
    /// Returns the component on the prefab asset, not an object in the scene.
    /// </summary>
    public BaseGameState GetBaseGameState()
    {
        return baseGameState;
    }
    public PointingArrow GetPointingArrowPrefab()
    {
        return pointingArrowPrefab;
    }

    /// <summary>
    /// The DynamicObject component taken from the NPC rigidbody vehicle prefab.
    /// </summary>
    public DynamicObject GetNPCDynamicVehiclePrefab()
    {
        return playerNPCDynamicVehiclePrefab;
    }

    public WobblyNetworkErrorData GetErrorData()
    {
        return errorData;
    }

    public UIPlayerBasedGameplayPlayerCharacterCam GetBasedGameplayPlayerCharacterCamPrefab()
    {
        return gameplayPlayerCharacterCamPrefab;
    }

    public ModdablePlayerController GetModdablePlayerControllerPrefab()
    {
        return moddablePlayerControllerPrefab;
    }

    public ModWobblyLife.ModPlayerCharacter GetDefaultModPlayerCharacterPrefab()
    {
        return defaultModPlayerCharacterPrefab;
    }

    /// <summary>
    /// Same asset that UnlockDefaultClothing unlocks.
    /// </summary>
    public ClothingScriptableObject GetDefaultClothing()
    {
        return unlockDefaultClothing;
    }
}
