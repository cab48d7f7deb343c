using System;
using System.Collections.Generic;
using ModWobblyLife;
using ModWobblyLife.Network;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The scenes the game loads, as in-memory scenes (no scene files are written): each holds the
/// objects that the game's code finds in it, in their plainest working form, built inactive and
/// woken together as the engine wakes a loaded scene. Keys are the addresses the game loads them
/// by: a scene's raw path with ".unity" (LoadUnloadSceneData.GetPath).
/// </summary>
public static partial class Program
{
    public const string MainMenuScene = "Game/Scenes/MainMenu.unity";
    public const string WobblyIslandScene = "Game/Scenes/WobblyIsland.unity";
    public const string ArcadeLobbyScene = "Arcade/ArcadeLobby/Scenes/ArcadeLobby.unity";
    public const string ArcadeLobbyPlayerControllerAddress = "Arcade/ArcadeLobby/Prefabs/Player/ArcadeLobbyPlayerController.prefab";

    /// <summary>The lobby's player controller, a network prefab of the arcade (Start/Prefabs.cs).</summary>
    private static GameObject arcadeLobbyPlayerController;

    /// <summary>Registers every scene the game loads by address.</summary>
    public static void RegisterScenes()
    {
        SceneManager.RegisterScene(MainMenuScene, scene => SceneManager.WakeSceneObjects(MainMenu().ToArray()));
        SceneManager.RegisterScene(WobblyIslandScene, scene => SceneManager.WakeSceneObjects(WobblyIsland().ToArray()));
        SceneManager.RegisterScene(ArcadeLobbyScene, scene => SceneManager.WakeSceneObjects(ArcadeLobby().ToArray()));
        SceneManager.RegisterScene(SandboxSceneAddress + ".unity", scene => SceneManager.WakeSceneObjects(Sandbox().ToArray()));
        SceneManager.RegisterScene(WobbleRunSceneAddress + ".unity", scene => SceneManager.WakeSceneObjects(WobbleRun().ToArray()));

        // The island's chunk scenes that WorldManager loads around the players: empty here, as
        // the art they hold is nothing the game's code looks up.
        const int extent = 10;
        for (int x = -extent; x < extent; x++)
        {
            for (int y = -extent; y < extent; y++)
            {
                SceneManager.RegisterScene("Game/Addressables/Scenes/WobblyIsland/Master_" + x + "," + y + ".unity");
            }
        }
    }

    /// <summary>
    /// The main menu: its canvas with the menu, its buttons and IP field, the world canvas (solo, host,
    /// tutorial, search), the arcade canvas (solo, host, search) and the menu camera with its
    /// animator, whose controller's states show one canvas at a time.
    /// </summary>
    public static List<GameObject> MainMenu()
    {
        var roots = new List<GameObject>();

        GameObject cameraObject = SceneRoot("MainMenuCamera", roots);
        MainMenuCamera camera = cameraObject.AddComponent<MainMenuCamera>();

        GameObject menuCanvas = SceneRoot("MainMenu-Canvas", roots);
        UIMainMenuCanvas canvas = menuCanvas.AddComponent<UIMainMenuCanvas>();
        GameObject menuObject = Part(menuCanvas, "MainMenu");
        UIMainMenu menu = menuObject.AddComponent<UIMainMenu>();
        GameObject content = Part(menuObject, "Content");
        Button play = MenuButton(content, "Play", menu.OnPlayButtonClicked);
        MenuButton(content, "Arcade", menu.OnArcadeButtonClicked);
        MenuButton(content, "Options", menu.OnOptionsButtonClicked);
        Button quit = MenuButton(content, "Quit", menu.OnQuitButtonClicked);
        // A development build's IP field and the local join button beside it.
        SetField(menu, "ipInputDev", Part(content, "IpInputDev", typeof(InputField)).GetComponent<InputField>());
        MenuButton(content, "LocalJoin", menu.OnLocalJoinButtonClicked);
        SetField(menu, "content", content);
        SetField(menu, "quitButton", quit.gameObject);
        SetField(menu, "firstSelected", play.gameObject);
        SetField(canvas, "uIMainMenu", menu);
        SetField(canvas, "mainMenuCamera", camera);

        GameObject worldObject = SceneRoot("World-Canvas", roots);
        UIMainMenuWorldCanvas world = worldObject.AddComponent<UIMainMenuWorldCanvas>();
        Button solo = MenuButton(worldObject, "Solo", world.OnSoloButtonClicked);
        MenuButton(worldObject, "Host", world.OnHostButtonClicked);
        MenuButton(worldObject, "Tutorial", world.OnTutorialButtonClicked);
        MenuButton(worldObject, "SearchGames", world.OnSearchGamesClicked);
        MenuButton(worldObject, "Back", world.OnBackButtonClicked);
        SetField(world, "firstSelected", solo.gameObject);

        GameObject arcadeObject = SceneRoot("Arcade-Canvas", roots);
        UIMainMenuArcadeCanvas arcade = arcadeObject.AddComponent<UIMainMenuArcadeCanvas>();
        Button arcadeSolo = MenuButton(arcadeObject, "Solo", arcade.OnSoloButtonClicked);
        MenuButton(arcadeObject, "Host", arcade.OnHostButtonClicked);
        MenuButton(arcadeObject, "SearchGames", arcade.OnSearchGamesClicked);
        MenuButton(arcadeObject, "Back", arcade.OnBackButtonClicked);
        SetField(arcade, "firstSelected", arcadeSolo.gameObject);

        // The camera's controller: a state for each canvas, whose behaviour shows it on entering and
        // hides it on leaving; play entered on bPlay, arcade on bArcade, each back to main when cleared.
        var controller = new RuntimeAnimatorController();
        RuntimeAnimatorController.State main = MenuState(controller, "Main", MainMenuAnimationStateMachine.MainMenuStateMask.MainMenu);
        RuntimeAnimatorController.State playState = MenuState(controller, "Play", MainMenuAnimationStateMachine.MainMenuStateMask.World);
        RuntimeAnimatorController.State arcadeState = MenuState(controller, "Arcade", MainMenuAnimationStateMachine.MainMenuStateMask.Arcade);
        main.transitions.Add(("bPlay", true, playState));
        main.transitions.Add(("bArcade", true, arcadeState));
        playState.transitions.Add(("bPlay", false, main));
        arcadeState.transitions.Add(("bArcade", false, main));
        cameraObject.GetComponent<Animator>().runtimeAnimatorController = controller;
        // The play and arcade canvases are saved hidden, to wake when their state shows them.
        roots.Remove(worldObject);
        roots.Remove(arcadeObject);

        return roots;
    }

    /// <summary>A state of the main menu camera's controller, showing the canvases of the mask while in it.</summary>
    private static RuntimeAnimatorController.State MenuState(RuntimeAnimatorController controller, string name, MainMenuAnimationStateMachine.MainMenuStateMask mask)
    {
        var behaviour = ScriptableObject.CreateInstance<MainMenuAnimationStateMachine>();
        SetField(behaviour, "showMask", mask);
        var state = new RuntimeAnimatorController.State { name = name, behaviours = new StateMachineBehaviour[] { behaviour } };
        controller.states.Add(state);
        return state;
    }

    /// <summary>
    /// The island: the free-roam gamemode with the players' start, the world manager that loads
    /// the chunk scenes around the players, the mission manager (the intro and the tutorial), the
    /// job giver, the house's wardrobe and the traffic.
    /// </summary>
    public static List<GameObject> WobblyIsland()
    {
        var roots = new List<GameObject>();
        FreemodeGamemode gamemode = SceneRoot("FreemodeGamemode", roots).AddComponent<FreemodeGamemode>();
        GameObject playerStart = Part(gamemode.gameObject, "PlayerStart", typeof(PlayerCharacterSpawnPoint));
        playerStart.transform.position = new Vector3(5f, 1f, 3f);
        SetField(gamemode, "playerStartSpawnPoint", playerStart.GetComponent<PlayerCharacterSpawnPoint>());
        SceneRoot("WorldManager", roots).AddComponent<WorldManager>();
        SetField(SceneRoot("WorldMissionManager", roots).AddComponent<WorldMissionManager>(), "missions", new List<WorldMission> { IntroMission(), TutorialMission() });
        JobGiver(roots);
        HouseWardrobe(roots);
        Traffic(roots);

        // The minimap's icons (every category shown but the active job's, which a job shows) and
        // the waypoint's route, and the map, with the camera the map's canvas shows: orthographic,
        // looking straight down from above the island.
        MinimapIconRenderer icons = SceneRoot("MinimapIconRenderer", roots).AddComponent<MinimapIconRenderer>();
        SetField(icons, "defaultCategory", MinimapCategory.Player | MinimapCategory.Jobs | MinimapCategory.Shop | MinimapCategory.Gameplay | MinimapCategory.Waypoint | MinimapCategory.Mission);
        Material unlit = new Material(Shader.Find("Unlit/Transparent"));
        SetField(icons, "defaultMaterial", unlit);
        SetField(SceneRoot("MinimapNavigationRenderer", roots).AddComponent<MinimapNavigationRenderer>(), "waypointLineMaterial", unlit);
        WobblyMap map = SceneRoot("WobblyMap", roots).AddComponent<WobblyMap>();
        Camera mapCamera = EngineLoop.NewPrefab("MapCamera", typeof(Camera), typeof(MapCamera)).GetComponent<Camera>();
        mapCamera.orthographic = true;
        mapCamera.orthographicSize = 100f;
        SetField(map, "mapCameraPrefab", mapCamera.GetComponent<MapCamera>());
        GameObject cameraStart = Part(map.gameObject, "CameraStart");
        cameraStart.transform.SetPositionAndRotation(new Vector3(0f, 500f, 0f), Quaternion.Euler(90f, 0f, 0f));
        SetField(map, "cameraStartTransform", cameraStart.transform);
        SetField(map, "anchorTransform", Part(map.gameObject, "Anchor").transform);
        SetField(map, "defaultMapGameObject", Part(map.gameObject, "DefaultMap"));

        // The day-night cycle with the weather and the weather machine's weathers: clear and rain.
        GameObject world = DayNightCycleObject(roots);
        WeatherData[] weathers = Weathers(world);
        var machineWeathers = new WeatherMachine_WeatherSystemData[weathers.Length];
        for (int i = 0; i < weathers.Length; i++)
        {
            machineWeathers[i] = new WeatherMachine_WeatherSystemData { weatherIndex = (byte)i, iconSprite = new AssetReferenceSprite(""), descriptionText = new LocalizedString("Game", "UI_WeatherMachine_" + weathers[i].data.name) };
        }
        SetField(world.AddComponent<WeatherMachine_WeatherSystem>(), "datas", machineWeathers);

        // The island's music, which the music manager plays after the load.
        MusicControllerParametersData music = ScriptableObject.CreateInstance<MusicControllerParametersData>();
        SetField(music, "musicEvent", "event:/Music/Music_WobblyIsland");
        SetField(music, "paramDatas", new List<MusicControllerParamData> { new MusicControllerParamData { title = "Island", guid = IdOf("Music/Island").ToString() } });
        var controller = new MusicController();
        SetField(controller, "parametersData", music);
        SetField(controller, "musicGUIDStr", IdOf("Music/Island").ToString());
        SetField(SceneRoot("MusicOverride", roots).AddComponent<MusicOverride>(), "music", controller);
        return roots;
    }

    /// <summary>
    /// The island's traffic: the traffic manager with its vehicles and its road, a straight one
    /// behind the players' start whose nodes face along it (traffic spawns on each node but the last).
    /// </summary>
    private static void Traffic(List<GameObject> roots)
    {
        TrafficManager traffic = SceneRoot("TrafficManager", roots).AddComponent<TrafficManager>();
        SetField(traffic, "genericVehiclesData", trafficVehicles);
        GameObject road = Part(traffic.gameObject, "Road", typeof(Road));
        for (int i = 0; i < 3; i++)
        {
            GameObject node = Part(road, "Node" + i, typeof(RoadNode));
            node.transform.SetPositionAndRotation(new Vector3(-25f + 30f * i, 0f, -30f), Quaternion.Euler(0f, 90f, 0f));
        }
    }

    /// <summary>The island's intro: under an id of its own, with its cutscene and the point the players start at.</summary>
    private static WorldMission IntroMission()
    {
        GameObject prefab = EngineLoop.NewPrefab("WorldMissionWobblyIslandIntro", typeof(WorldMissionWobblyIslandIntro));
        prefab.GetComponent<GUIDComponent>().SetGUID(IntroMissionId);
        WorldMissionWobblyIslandIntro intro = prefab.GetComponent<WorldMissionWobblyIslandIntro>();
        SetField(intro, "cutsceneReference", new AssetReference(IntroCutsceneId));
        GameObject point = Part(prefab, "PlayerPoint");
        point.transform.position = new Vector3(5f, 1f, 3f);
        SetField(intro, "playerTransform", point.transform);
        return intro;
    }

    /// <summary>The world's day-night cycle with its weather system, a network object of the scene.</summary>
    private static GameObject DayNightCycleObject(List<GameObject> roots, params Type[] more)
    {
        GameObject world = SceneRoot("DayNightCycle", roots);
        DayNightCycle cycle = world.AddComponent<DayNightCycle>();
        world.AddComponent<WeatherSystem>();
        foreach (Type type in more)
        {
            world.AddComponent(type);
        }
        SetField(cycle, "skyBoxMaterialShared", new Material(Shader.Find("Skybox/Procedural")));
        SetField(cycle, "lightTransform", Part(world, "Light").transform);
        return world;
    }

    /// <summary>The weather system's weathers: clear, then rain.</summary>
    private static WeatherData[] Weathers(GameObject world)
    {
        var weathers = new WeatherData[2];
        string[] names = { "Clear", "Rain" };
        for (int i = 0; i < weathers.Length; i++)
        {
            WeatherDataScriptableObject data = ScriptableObject.CreateInstance<WeatherDataScriptableObject>();
            data.name = data.title = names[i];
            data.rainState = i == 0 ? WeatherIntensity.None : WeatherIntensity.Light;
            weathers[i] = new WeatherData { data = data };
        }
        SetField(world.GetComponent<WeatherSystem>(), "weatherDatas", weathers);
        return weathers;
    }

    /// <summary>
    /// The arcade lobby: its gamemode, which spawns the lobby's player controller, its spawn point,
    /// the lobby with its large screen, a machine for each official mode (each with its seat and the
    /// canvas it shows), the mod machine, and the ready system with a plate for each player.
    /// </summary>
    public static List<GameObject> ArcadeLobby()
    {
        var roots = new List<GameObject>();
        ArcadeLobbyGamemode gamemode = SceneRoot("ArcadeLobbyGamemode", roots).AddComponent<ArcadeLobbyGamemode>();
        SetField(gamemode, "playerControllerPrefab", arcadeLobbyPlayerController.GetComponent<PlayerController>());
        SetField(gamemode, "spawnPoints", new[] { Part(gamemode.gameObject, "Spawn").AddComponent<PlayerCharacterSpawnPoint>() });
        ArcadeLobby lobby = SceneRoot("ArcadeLobby", roots).AddComponent<ArcadeLobby>();
        SetField(lobby, "largeScreen", LargeScreen(lobby.gameObject));

        AllArcadeOfficalModesData modes = Addressables.LoadAssetAsync<AllArcadeOfficalModesData>(ArcadeModesAddress).WaitForCompletion();
        for (int i = 0; modes.GetArcadeModeAtIndex(i); i++)
        {
            GameObject machine = SceneRoot(modes.GetArcadeModeAtIndex(i).name + "Machine", roots);
            machine.transform.position = new Vector3(3f * i, 0f, 6f);
            Seat(machine.AddComponent<OfficalModeArcadeMachine>().GetComponent<ActionEnterExitInteract>());
            SetField(machine.GetComponent<OfficalModeArcadeMachine>(), "modeData", modes.GetArcadeModeAtIndex(i));
            SetField(machine.GetComponent<OfficalModeArcadeMachine>(), "officalModeCanvasPrefab", new AssetReference(OfficalModeCanvasId));
        }

        // The mod machine: its seat for the host, the trigger that tells the others it is the host's, and its canvas.
        GameObject modMachineObject = SceneRoot("ModMachine", roots);
        modMachineObject.transform.position = new Vector3(-3f, 0f, 6f);
        ModMachine modMachine = modMachineObject.AddComponent<ModMachine>();
        SetField(modMachine, "actionInteract", Seat(modMachineObject.AddComponent<ActionEnterExitInteract>()));
        SetField(modMachine, "nonServerInteractTrigger", PlayerTrigger(modMachineObject));
        SetField(modMachine, "modMachineCanvasPrefab", new AssetReference(ModMachineCanvasId));

        // A plate for each of the most players an arcade lobby takes (GameInstance's arcade limit, 4).
        LobbyReadySystem ready = SceneRoot("LobbyReadySystem", roots).AddComponent<LobbyReadySystem>();
        var plates = new PlayerStandButton[4];
        for (int i = 0; i < plates.Length; i++)
        {
            plates[i] = Part(ready.gameObject, "Plate" + i).AddComponent<PlayerStandButton>();
            plates[i].transform.position = new Vector3(2f * i, 0f, -6f);
            SetField(plates[i], "characterTrigger", PlayerTrigger(plates[i].gameObject));
            SetField(plates[i], "standingOnGameObject", Part(plates[i].gameObject, "StandingOn"));
            SetField(plates[i], "standingOffGameObject", Part(plates[i].gameObject, "StandingOff"));
        }
        SetField(ready, "standButtons", plates);
        SetField(ready, "pickedModeContent", Part(ready.gameObject, "PickedMode"));
        SetField(ready, "notPickedModeContent", Part(ready.gameObject, "NotPickedMode"));
        return roots;
    }

    /// <summary>The lobby's large screen: the mode's title, description, picture and map, the countdown, and a slot for each player.</summary>
    private static UIArcadeLobbyLargeScreen LargeScreen(GameObject lobby)
    {
        UIArcadeLobbyLargeScreen screen = Part(lobby, "LargeScreen").AddComponent<UIArcadeLobbyLargeScreen>();
        Text(screen, "titleText", "descriptionText", "countdownText", "mapNameText");
        Slot<UnityEngine.UI.RawImage>(screen, "iconImage");
        SetField(screen, "content", Part(screen.gameObject, "Content", typeof(RectTransform)).GetComponent<RectTransform>());
        SetField(screen, "defaultScreenGameObject", Part(screen.gameObject, "DefaultScreen"));
        SetField(screen, "downloadingModScreenGameObject", Part(screen.gameObject, "DownloadingModScreen"));
        // Blank pictures where a failed or loading download would show.
        SetField(screen, "downloadImageFailedTexture", new Texture2D(2, 2));
        SetField(screen, "imageLoadingTexture", new Texture2D(2, 2));

        UIArcadeLobbyLargeScreenPlayerSlot slot = EngineLoop.NewPrefab("PlayerSlot", typeof(RectTransform), typeof(UIArcadeLobbyLargeScreenPlayerSlot)).GetComponent<UIArcadeLobbyLargeScreenPlayerSlot>();
        Text(slot, "playerNameText", "errorOccuredText", "playerRefusedDownloadText");
        Text(Slot<UIArcadeLobbyLargeScreenPlayerSlotDownload>(slot, "slotDownload"), "downloadPercentageText");
        UIArcadeLobbyLargeScreenPlayerSlotReady tickCross = Slot<UIArcadeLobbyLargeScreenPlayerSlotReady>(slot, "tickCross");
        SetField(tickCross, "tickGameObject", Part(tickCross.gameObject, "Tick"));
        SetField(tickCross, "crossGameObject", Part(tickCross.gameObject, "Cross"));
        foreach (string field in new[] { "errorOccuredGameObject", "playerRefusedDownloadGameObject", "waitingForUserGameObject" })
        {
            SetField(slot, field, Part(slot.gameObject, field));
        }
        SetField(screen, "playerSlotPrefab", slot);
        return screen;
    }

    /// <summary>An enter/exit action with its one seat.</summary>
    private static ActionEnterExitInteract Seat(ActionEnterExitInteract action)
    {
        var seats = new VehicleSeatAllocation();
        seats.SetSeats(new[] { Part(action.gameObject, "Seat", typeof(PlayerSeat)).GetComponent<PlayerSeat>() });
        SetField(action, "seatAllocation", seats);
        return action;
    }

    /// <summary>A trigger volume that finds the player characters in it.</summary>
    private static WobblyPlayerCharacterTrigger PlayerTrigger(GameObject owner)
    {
        GameObject area = Part(owner, "Area");
        area.AddComponent<BoxCollider>().isTrigger = true;
        return area.AddComponent<WobblyPlayerCharacterTrigger>();
    }

    /// <summary>
    /// The sandbox map: the mod's network manager with the sandbox's player controller and the
    /// mod character, the sandbox gamemode with its spawn point, and the day-night cycle and
    /// weather with their sandbox menus.
    /// </summary>
    public static List<GameObject> Sandbox()
    {
        var roots = new List<GameObject>();
        SandboxPlayerController controller = ModPrefab<SandboxPlayerController>("SandboxPlayerController");
        ModPlayerCharacter character = ModPrefab<ModPlayerCharacter>("ModPlayerCharacter");
        SetField(SceneRoot("ModNetworkManager", roots).AddComponent<ModNetworkManager>(), "networkPrefabs", new ModNetworkBehaviour[] { controller, character });

        SandboxGamemode gamemode = SceneRoot("SandboxGamemode", roots).AddComponent<SandboxGamemode>();
        SetField(gamemode, "modPlayerControllerPrefab", controller);
        SetField(gamemode, "modPlayerCharacterPrefab", character);
        SetField(gamemode, "spawnPoint", Part(gamemode.gameObject, "Spawn").AddComponent<ModPlayerCharacterSpawnPoint>());

        // The day-night cycle and weather, with their sandbox menus: noon and midnight (90 and 270 of the cycle's 360), and each weather.
        GameObject world = DayNightCycleObject(roots, typeof(DayNightCycleSandboxMenu), typeof(WeatherSystemSandboxMenu));
        WeatherData[] weathers = Weathers(world);
        SetField(world.GetComponent<WeatherSystem>(), "bAuto", false);
        SetField(world.GetComponent<DayNightCycleSandboxMenu>(), "menuDatas", new[] { new DayNightCycleSandboxMenuData { title = new LocalizedString("Sandbox", "Noon"), timeOfDay = 90f }, new DayNightCycleSandboxMenuData { title = new LocalizedString("Sandbox", "Midnight"), timeOfDay = 270f } });
        SetField(world.GetComponent<WeatherSystemSandboxMenu>(), "menuDatas", Array.ConvertAll(weathers, x => new WeatherSystemSandboxMenuData { title = new LocalizedString("Sandbox", x.data.name), weatherIndex = Array.IndexOf(weathers, x) }));
        return roots;
    }

    /// <summary>
    /// The Wobble Run map: the mod's network manager with the race's player controller (with its
    /// HUD) and character and the podium (its spots, times, stairs and camera), the race gamemode
    /// with its intro camera, start spawn points and the podium's place, and the music. The
    /// course is what a race's test builds.
    /// </summary>
    public static List<GameObject> WobbleRun()
    {
        var roots = new List<GameObject>();
        WobbleRunPlayerController controller = ModPrefab<WobbleRunPlayerController>("WobbleRunPlayerController");
        SetField(controller, "uiGameplayPrefab", WobbleRunGameplayCanvas());
        WobbleRunPlayerCharacter character = ModPrefab<WobbleRunPlayerCharacter>("WobbleRunPlayerCharacter");
        WobbleRunWinningStage stage = ModPrefab<WobbleRunWinningStage>("WobbleRunWinningStage");
        SetField(stage, "spawnPoints", new[] { SpawnPoint(stage.gameObject, "First", new Vector3(0f, 2f, 0f)), SpawnPoint(stage.gameObject, "Second", new Vector3(2f, 1f, 0f)) });
        SetField(stage, "timersText", new[] { Part(stage.gameObject, "FirstTime", typeof(TMPro.TextMeshPro)).GetComponent<TMPro.TextMeshPro>(), Part(stage.gameObject, "SecondTime", typeof(TMPro.TextMeshPro)).GetComponent<TMPro.TextMeshPro>() });
        SetField(stage, "stairsSpawnPoint", SpawnPoint(stage.gameObject, "Stairs", new Vector3(5f, 0f, 0f)));
        Slot<ModCameraFocus>(stage, "cameraFocus");
        SetField(SceneRoot("ModNetworkManager", roots).AddComponent<ModNetworkManager>(), "networkPrefabs", new ModNetworkBehaviour[] { controller, character, stage });

        GameObject intro = SceneRoot("IntroCamera", roots);
        intro.AddComponent<ModNetworkBehaviour>();
        Animator introAnimator = intro.AddComponent<Animator>();
        object introCamera = Activator.CreateInstance(typeof(WobbleRunGamemode).Assembly.GetType("WobbleRunCamera"));
        SetField(introCamera, "animator", introAnimator);
        SetField(introCamera, "cameraFocus", Part(intro, "Focus").AddComponent<ModCameraFocus>());

        WobbleRunGamemode gamemode = SceneRoot("WobbleRunGamemode", roots).AddComponent<WobbleRunGamemode>();
        SetField(gamemode, "modPlayerControllerPrefab", controller);
        SetField(gamemode, "modPlayerCharacterPrefab", character);
        SetField(gamemode, "introCamera", introCamera);
        SetField(gamemode, "defaultSpawnPoints", new[] { SpawnPoint(gamemode.gameObject, "Start1", new Vector3(-1f, 0f, -1f)), SpawnPoint(gamemode.gameObject, "Start2", new Vector3(1f, 0f, -1f)) });
        SetField(gamemode, "winningStagePrefab", stage);
        GameObject podiumSpawn = Part(gamemode.gameObject, "PodiumSpawn");
        podiumSpawn.transform.position = new Vector3(0f, 0f, 50f);
        SetField(gamemode, "winningStageSpawn", podiumSpawn.transform);

        SceneRoot("Music", roots).AddComponent<WobbleRunMusicController>();
        return roots;
    }

    /// <summary>The race's HUD, which each player's controller puts on their canvas: the stopwatch and the finish countdown.</summary>
    private static UIPlayerBasedWobbleRunGameplayUICanvas WobbleRunGameplayCanvas()
    {
        GameObject root = EngineLoop.NewPrefab("WobbleRun-Gameplay-Canvas", typeof(RectTransform), typeof(UIPlayerBasedWobbleRunGameplayUICanvas));
        UIPlayerBasedWobbleRunGameplayUICanvas canvas = root.GetComponent<UIPlayerBasedWobbleRunGameplayUICanvas>();
        GameObject stopwatch = Part(root, "Stopwatch");
        SetField(canvas, "stopwatchGameObject", stopwatch);
        SetField(canvas, "stopWatchText", Part(stopwatch, "Text", typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>());
        UIPlayerBasedWobbleRunGameplayCountdownTimer countdown = Slot<UIPlayerBasedWobbleRunGameplayCountdownTimer>(canvas, "countdownTimer");
        Text(countdown, "timerText");
        return canvas;
    }

    /// <summary>A spawn point at a place on a scene object or prefab.</summary>
    private static ModPlayerCharacterSpawnPoint SpawnPoint(GameObject parent, string name, Vector3 position)
    {
        GameObject point = Part(parent, name, typeof(ModPlayerCharacterSpawnPoint));
        point.transform.localPosition = position;
        return point.GetComponent<ModPlayerCharacterSpawnPoint>();
    }

    // ---- building scene objects ------------------------------------------------------------

    /// <summary>A root object of a scene being built, inactive until the scene is woken.</summary>
    private static GameObject SceneRoot(string name, List<GameObject> roots)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        roots.Add(go);
        return go;
    }

    /// <summary>A button whose click event calls the given handler, as a scene or prefab wires it.</summary>
    private static Button MenuButton(GameObject parent, string name, UnityAction onClick)
    {
        Button button = Part(parent, name, typeof(Button)).GetComponent<Button>();
        UnityEventTools.AddPersistentListener(button.onClick, onClick);
        return button;
    }

    /// <summary>
    /// A mod's network prefab, with the asset id the mod's editor stamps on it: the same on every
    /// copy of the game, so that host and clients find it by that id.
    /// </summary>
    private static T ModPrefab<T>(string name) where T : ModNetworkBehaviour
    {
        T behaviour = EngineLoop.NewPrefab(name, typeof(T)).GetComponent<T>();
        behaviour.SetAssetId_Internal(IdOf(name).ToString());
        return behaviour;
    }
}
