using System;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

/// <summary>
/// The engine's part of a start, and no more: the registries filled with what the boot loads by
/// address or from Resources (prefabs built from the game's own classes, blank data assets), the
/// objects the first scene holds, then the frame loop until a frame count or until the game quits.
/// Usage: Start [--frames N] [--data FOLDER]
/// </summary>
public static partial class Program
{
    public static int Main(string[] args)
    {
        Run(args);
        return 0;
    }

    /// <summary>Boots the game and runs its frames; returns the number of frames run.</summary>
    public static int Run(string[] args)
    {
        int frames = int.MaxValue;
        string dataPath = Path.Combine(Environment.CurrentDirectory, "PersistentData");
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--frames") frames = int.Parse(args[++i]);
            else if (args[i] == "--data") dataPath = Path.GetFullPath(args[++i]);
        }

        EngineLoop.Reset();
        Application.SetPersistentDataPath(dataPath);
        Debug.Log("Start: persistent data in " + dataPath);

        RegisterResources();
        RegisterAddressables();
        RegisterScenes();

        // The first scene: the game instance (its required components come with it), the event
        // system the UI singletons look for in the scene, and the loading sequence; woken together.
        SceneManager.WakeSceneObjects(
            SceneObject<GameInstance>("GameInstance"),
            SceneObject<ConstantEventSystem>("EventSystem"),
            SceneObject<LoadingScene>("LoadingScene"));

        int ran = EngineLoop.Run(frames);
        Debug.Log("Start: ran " + ran + " frames" + (Application.quitRequested ? ", the game quit" : "")
            + "; active scene '" + SceneManager.GetActiveScene().path + "'");
        return ran;
    }

    private static GameObject SceneObject<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<T>();
        return go;
    }

    // Prefabs that singletons load from Resources by the paths their [UnitySingleton] attributes give.
    private static void RegisterResources()
    {
        Resources.Register("Prefabs/Utils/Rewired Input Manager", EngineLoop.NewPrefab("Rewired Input Manager", typeof(Rewired.InputManager), typeof(WobblyRewiredUserDataStore)));
        Resources.Register("Prefabs/Manager/AudioBankLoader", EngineLoop.NewPrefab("AudioBankLoader", typeof(AudioBankLoader)));
        Resources.Register("Prefabs/Manager/ArcadeInstance", EngineLoop.NewPrefab("ArcadeInstance", typeof(ArcadeInstance)));
        Resources.Register("Prefabs/UI/Constant-Canvas", EngineLoop.NewPrefab("Constant-Canvas", typeof(UIConstantCanvas)));
        Resources.Register("Prefabs/UI/Statistics-Canvas", EngineLoop.NewPrefab("Statistics-Canvas", typeof(UIStatisticsCanvas)));
        Resources.Register("Prefabs/UI/Loading-Canvas", EngineLoop.NewPrefab("Loading-Canvas", typeof(UILoadingCanvas)));
        Resources.Register("Prefabs/UI/Prompts-Canvas", EngineLoop.NewPrefab("Prompts-Canvas", typeof(UIPromptsCanvas)));
    }

    // What PersistentContentManager loads by address: blank data assets and prefabs of the game's classes.
    private static void RegisterAddressables()
    {
        Data<WobblyNetworkErrorData>("Game/ScriptableObject/Data/WobblyNetworkErrorData.asset");
        Data<WobblyNetworkBehavioursData>("Game/RegisteredBehaviours.asset");
        Data<AllPetsScriptableObject>("Game/ScriptableObject/Data/AllPets.asset");
        Data<ClothingScriptableObject>("Game/ScriptableObject/Data/NPCClothes.asset");
        Data<StaticRewardData>("Game/ScriptableObject/Data/StaticRewardData.asset");
        Data<MiscDataScriptableObject>("Game/ScriptableObject/Data/MiscData.asset");
        Data<RewardScriptableObject>("Game/ScriptableObject/Data/AllRewards.asset");
        Data<ClothingScriptableObject>("Game/ScriptableObject/Data/DefaultClothes.asset");
        Data<AllClothingAssetReferences>("Game/ScriptableObject/Data/AllClothingAssetReferences.asset");
        Data<AllVehiclesAssetReferences>("Game/ScriptableObject/Data/AllVehiclesAssetReferences.asset");
        Data<WobblyNetworkBehavioursData>("Arcade/RegisteredBehaviours.asset");
        Data<AllArcadeOfficalModesData>("Arcade/ArcadeLobby/ScriptableObject/AllArcadeOfficalModeData.asset");

        Prefab<PlayerController>("Game/Prefabs/Player/Controllers/PlayerController.prefab");
        Prefab<PlayerCharacter>("Game/Prefabs/Player/Characters/PlayerCharacter.prefab");
        Prefab<PlayerNPCVehicle>("Game/Prefabs/Player/NPC/NPC Vehicle.prefab");
        Prefab<BaseGameState>("Game/Prefabs/GameState/BaseGameState.prefab");
        Prefab<PointingArrow>("Game/Prefabs/Job/PointingArrow.prefab");
        Prefab<UIPlayerBasedGameplayPlayerCharacterCam>("Game/Prefabs/UI/PlayerBasedUI/Gameplay/PlayerCharacterCam.prefab");
        Prefab<GameplayCamera>("Game/Prefabs/Camera/GameplayCamera.prefab");
        Prefab<DynamicObject>("Game/Prefabs/Player/NPC/NPC World Vehicle Rigidbody.prefab");
        Prefab<ModWobblyLife.ModPlayerController>("Arcade/Generic/Prefabs/Player/Controller/ModPlayerController.prefab");
        Prefab<ModdablePlayerController>("Arcade/Generic/Prefabs/Player/Controller/ModdablePlayerController.prefab");
        Prefab<ModWobblyLife.ModPlayerCharacter>("Arcade/Generic/Prefabs/Player/Character/ModPlayerCharacter.prefab");
    }

    private static void Data<T>(string address) where T : ScriptableObject
    {
        Addressables.Register(address, ScriptableObject.CreateInstance<T>());
    }

    private static void Prefab<T>(string address) where T : Component
    {
        Addressables.Register(address, EngineLoop.NewPrefab(Path.GetFileNameWithoutExtension(address), typeof(T)));
    }
}
