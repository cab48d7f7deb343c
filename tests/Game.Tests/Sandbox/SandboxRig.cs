using System;
using System.Collections.Generic;
using System.Reflection;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using HawkNetworking;
using ModWobblyLife;
using ModWobblyLife.Network;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Game.Tests.Sandbox
{
    /// <summary>
    /// A sandbox session as the game brings it up: the start's registrations with the sandbox's
    /// props and menus, the game instance, a host (and a client), and the sandbox scene (the mod's
    /// gamemode, the day-night cycle with weather and their sandbox menus). The gamemode then spawns each
    /// player's controllers (the mod's SandboxPlayerController, then the moddable controller with
    /// the sandbox canvas as its sandbox UI) and the managers, the SandboxManager among them.
    /// </summary>
    public sealed class SandboxRig : IDisposable
    {
        public const string SandboxManagerAddress = "Arcade/Sandbox/Prefabs/Manager/SandboxManager.prefab";
        public const float TimeOfDayMidnight = 270f;
        public const int RainIndex = 1;

        public LiteNetworkManager host;
        public LiteNetworkManager client;
        public DayNightCycle dayNightCycle;
        public WeatherSystem weatherSystem;

        public SandboxMenuPropScriptableObject listedProp;
        public SandboxMenuPropScriptableObject unlistedProp;
        public SandboxMenuPropScriptableObject bigProp;

        private Type previousManagerType;

        /// <param name="playerComponents">More components of the player's controller (an island
        /// job's player has its employment).</param>
        public static SandboxRig Build(bool withClient = false, bool withWorldMenus = true, params Type[] playerComponents)
        {
            var rig = new SandboxRig();
            try
            {
                rig.Build_Internal(withClient, withWorldMenus, playerComponents);
            }
            catch
            {
                rig.Dispose();
                throw;
            }
            return rig;
        }

        private void Build_Internal(bool withClient, bool withWorldMenus, Type[] playerComponents)
        {
            EngineLoop.Reset();
            Addressables.ResetRegistry();
            NetTest.ResetSceneQueue();
            NetTest.CaptureErrors();
            ResetManagerStatics();
            ClearStaticEvents();

            // The transport the session runs on.
            previousManagerType = HawkNetworkManager.HawkNetworkManagerType;
            HawkNetworkManager.HawkNetworkManagerType = typeof(LiteNetworkManager);

            // What the start registers, then the sandbox's own content.
            Program.RegisterResources();
            Program.RegisterAddressables();
            RegisterStrings();
            RegisterContent(playerComponents);

            ushort port = NetTest.FreePort();
            host = NetTest.NewManager("Host", "HostPlayer");
            if (withClient)
            {
                // The client's manager stands for the other player's game; made before the host's
                // game looks up its manager, so that the host's is the one found.
                client = NetTest.NewManager("Client", "ClientPlayer");
            }
            host.HostServer(4, port);

            // The first scene's objects, as the start wakes them.
            SceneManager.WakeSceneObjects(Program.GameInstanceObject());
            if (!NetTest.Pump(() => UnitySingleton<PersistentContentManager>.Instance.IsLoaded()))
            {
                throw new InvalidOperationException("Persistent content did not load");
            }

            if (withClient)
            {
                // The client's own game answers the host's challenge as WobblyNetworkManager sets it up.
                client.SetAuthenticator(new ConnectAuthentication());
                RegisterOn(client);
                client.JoinServer("127.0.0.1", port);
                if (!NetTest.Pump(() => host.GetPlayers().Count == 2 && client.HasFlushed()))
                {
                    throw new InvalidOperationException("The client was not accepted by the host: " + string.Join(" | ", NetTest.Errors));
                }
            }

            BuildScene(withWorldMenus);
            int players = withClient ? 2 : 1;
            if (!NetTest.Pump(() => HostControllers().Count == players && Manager != null, 8000))
            {
                throw new InvalidOperationException("The gamemode did not spawn the controllers and the manager: " + string.Join(" | ", NetTest.Errors));
            }
            if (withClient && !NetTest.Pump(() => FindAllOn<ModdablePlayerController>(client).Count == players && FindOn<SandboxManager>(client) != null, 8000))
            {
                throw new InvalidOperationException("The client did not get the controllers and the manager: " + string.Join(" | ", NetTest.Errors));
            }
            SessionKit.AwaitLocalPlayersUI();
            NetTest.Pump(() => dayNightCycle = FindOn<DayNightCycle>(host));
            weatherSystem = dayNightCycle.GetComponent<WeatherSystem>();
        }

        /// <summary>
        /// A destroyed manager marks the process as shutting down, which in the game happens once,
        /// at quit; each session here starts and ends with the manager's statics fresh, and with the
        /// rewards' database empty, as a process is before its content registers the rewards.
        /// </summary>
        private static void ResetManagerStatics()
        {
            const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
            typeof(HawkNetworkManager).GetField("m_ShuttingDown", Static).SetValue(null, false);
            typeof(HawkNetworkManager).GetField("m_Instance", Static).SetValue(null, null);
            typeof(RewardManagerDatabase).GetField("_instance", Static).SetValue(null, null);
        }

        /// <summary>
        /// Objects of the session that the engine stand-in dropped without disabling them stay
        /// subscribed to static events (the engine's scene events, the game's network events); the
        /// session's end drops those handlers, as the end of the process would.
        /// </summary>
        private static void DropDeadStaticHandlers()
        {
            const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (Assembly assembly in new[] { typeof(SceneManager).Assembly, typeof(GameInstance).Assembly })
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.ContainsGenericParameters)
                    {
                        continue;
                    }
                    foreach (FieldInfo field in type.GetFields(Static))
                    {
                        if (!typeof(Delegate).IsAssignableFrom(field.FieldType) || field.IsLiteral || field.IsInitOnly)
                        {
                            continue;
                        }
                        Delegate handlers = field.GetValue(null) as Delegate;
                        if (handlers == null)
                        {
                            continue;
                        }
                        Delegate kept = null;
                        foreach (Delegate handler in handlers.GetInvocationList())
                        {
                            if (!(handler.Target is UnityEngine.Object target) || target != null)
                            {
                                kept = Delegate.Combine(kept, handler);
                            }
                        }
                        field.SetValue(null, kept);
                    }
                }
            }
        }

        /// <summary>
        /// The mod API's static hooks that the game's mod handler joins on enable; a handler from an
        /// earlier session in this process no longer exists, so its hooks are dropped.
        /// </summary>
        private static void ClearStaticEvents()
        {
            foreach (Type type in new[] { typeof(ModNetworkBehaviour), typeof(ModNetworkObject), typeof(ModTransformSync), typeof(ModSurfaceMaterial), typeof(ModCameraFocus), typeof(ModPlatform), typeof(ModBaseGamemode), typeof(ModNetworkManager), typeof(ModWobblyLife.UI.ModUIElement) })
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                {
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        field.SetValue(null, null);
                    }
                }
            }
        }

        /// <summary>The sandbox's string tables: the canvas's titles and the me menu's entries.</summary>
        private static void RegisterStrings()
        {
            var table = new Dictionary<string, string>
            {
                { "UI_Sandbox_Menu_Name_Me_EnableNoClip", "Enable no-clip" },
                { "UI_Sandbox_Menu_Name_Me_DisableNoClip", "Disable no-clip" },
                { "UI_Sandbox_Menu_Name_Me_IncreasePlayerSpeed", "Speed +" },
                { "UI_Sandbox_Menu_Name_Me_DecreasePlayerSpeed", "Speed -" },
                { "UI_Sandbox_Menu_Name_Me_IncreasePlayerJump", "Jump +" },
                { "UI_Sandbox_Menu_Name_Me_DecreasePlayerJump", "Jump -" },
                { "Open", "Open sandbox" },
                { "Sandbox", "Sandbox" },
                { "Props", "Props" },
                { "Boxes", "Boxes" },
                { "TimeOfDay", "Time of day" },
                { "Weather", "Weather" },
                { "Me", "Me" },
                { "ClearAll", "Clear all" },
                { "Noon", "Noon" },
                { "Midnight", "Midnight" },
                { "Clear", "Clear" },
                { "Rain", "Rain" },
            };
            Locale locale = LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier("en"));
            if (locale == null)
            {
                locale = Locale.CreateLocale("en");
                LocalizationSettings.AvailableLocales.AddLocale(locale);
            }
            LocalizationSettings.SelectedLocale = locale;
            var stringTable = ScriptableObject.CreateInstance<StringTable>();
            stringTable.TableCollectionName = "Sandbox";
            stringTable.LocaleIdentifier = locale.Identifier;
            foreach (KeyValuePair<string, string> entry in table)
            {
                stringTable.AddEntry(entry.Key, entry.Value);
            }
            LocalizationSettings.StringDatabase.RegisterTable(stringTable);
        }

        public static LocalizedString Text(string key)
        {
            return new LocalizedString("Sandbox", key);
        }

        // ---- content -------------------------------------------------------------------------

        private static GameObject NetworkPrefab(string address, params Type[] components)
        {
            return SessionKit.NetworkPrefab(address, components);
        }

        private void RegisterContent(Type[] playerComponents)
        {
            // A prop: a networked object with a solid box 3 deep and 1 tall.
            GameObject prop = NetworkPrefab("Arcade/Sandbox/Prefabs/Props/Crate.prefab", typeof(StaticObject));
            GameObject box = CabinetKit.Child(prop, "Box", Vector3.zero);
            box.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 3f);
            // A trigger volume larger than the crate, which placement leaves out.
            GameObject volume = CabinetKit.Child(prop, "Volume", Vector3.zero);
            BoxCollider trigger = volume.AddComponent<BoxCollider>();
            trigger.size = new Vector3(20f, 20f, 20f);
            trigger.isTrigger = true;
            // A big prop: 10 deep and 3 tall.
            GameObject big = NetworkPrefab("Arcade/Sandbox/Prefabs/Props/BigCrate.prefab", typeof(StaticObject));
            CabinetKit.Child(big, "Box", Vector3.zero).AddComponent<BoxCollider>().size = new Vector3(2f, 3f, 10f);
            GameObject unlisted = NetworkPrefab("Arcade/Sandbox/Prefabs/Props/Unlisted.prefab", typeof(StaticObject));

            listedProp = ScriptableObject.CreateInstance<SandboxMenuPropScriptableObject>();
            CabinetKit.Set(listedProp, "propPrefab", new AssetReference(prop.GetComponent<HawkNetworkBehaviour>().GetAssetIdRaw()));
            CabinetKit.Set(listedProp, "propTexture", new AssetReference(""));
            bigProp = ScriptableObject.CreateInstance<SandboxMenuPropScriptableObject>();
            CabinetKit.Set(bigProp, "propPrefab", new AssetReference(big.GetComponent<HawkNetworkBehaviour>().GetAssetIdRaw()));
            CabinetKit.Set(bigProp, "propTexture", new AssetReference(""));
            // A catalogue entry whose prefab reference has no key.
            var keylessProp = ScriptableObject.CreateInstance<SandboxMenuPropScriptableObject>();
            CabinetKit.Set(keylessProp, "propPrefab", new AssetReference(""));
            CabinetKit.Set(keylessProp, "propTexture", new AssetReference(""));
            unlistedProp = ScriptableObject.CreateInstance<SandboxMenuPropScriptableObject>();
            CabinetKit.Set(unlistedProp, "propPrefab", new AssetReference(unlisted.GetComponent<HawkNetworkBehaviour>().GetAssetIdRaw()));
            CabinetKit.Set(unlistedProp, "propTexture", new AssetReference(""));

            // The start's first category of the catalogue, which its sandbox manager allows and
            // its moddable player's sandbox menu lists, holds these props.
            CabinetKit.Set(SessionKit.Registered<GameObject>(SandboxManagerAddress).GetComponent<SandboxManager>().GetCategories()[0], "propScriptableObjects", new[] { listedProp, bigProp, keylessProp });
            GameObject controller = SessionKit.Registered<GameObject>("Arcade/Generic/Prefabs/Player/Controller/ModdablePlayerController.prefab");
            foreach (Type type in playerComponents)
            {
                controller.AddComponent(type);
            }
        }

        /// <summary>
        /// The start's sandbox map: the mod's network manager with its network prefabs and the
        /// gamemode with the SandboxPlayerController as the mod's player controller.
        /// </summary>
        private void BuildScene(bool withWorldMenus)
        {
            List<GameObject> roots = Program.Sandbox();
            if (!withWorldMenus)
            {
                // A map whose day-night cycle has no sandbox menus.
                GameObject world = roots.Find(x => x.GetComponent<DayNightCycle>());
                UnityEngine.Object.DestroyImmediate(world.GetComponent<DayNightCycleSandboxMenu>());
                UnityEngine.Object.DestroyImmediate(world.GetComponent<WeatherSystemSandboxMenu>());
            }
            SceneManager.WakeSceneObjects(roots.ToArray());
            // The host alone takes the map's network objects: one process cannot give a scene
            // object to two managers.
            host.InitalizeScene(SceneManager.GetActiveScene(), LoadSceneMode.Additive);

            if (client)
            {
                // The client's own copy of the game registers the mod's prefabs with its manager.
                foreach (ModNetworkBehaviour prefab in CabinetKit.Get<ModNetworkBehaviour[]>(UnityEngine.Object.FindObjectOfType<ModNetworkManager>(), "networkPrefabs"))
                {
                    client.RegisterPrefab(prefab.GetComponent<HawkNetworkBehaviour>());
                }
            }
        }

        /// <summary>The client's own game registers the network prefabs its data lists.</summary>
        private static void RegisterOn(HawkNetworkManager manager)
        {
            manager.RegisterPrefabs(SessionKit.NetworkReferences(SessionKit.GameNetworkBehaviours));
            manager.RegisterPrefabs(SessionKit.NetworkReferences(SessionKit.ArcadeNetworkBehaviours));
        }

        // ---- the session -----------------------------------------------------------------------

        public SandboxManager Manager => FindOn<SandboxManager>(host);

        public T FindOn<T>(HawkNetworkManager manager) where T : HawkNetworkBehaviour
        {
            foreach (T behaviour in UnityEngine.Object.FindObjectsOfType<T>())
            {
                if (behaviour.networkObject != null && ReferenceEquals(behaviour.networkObject.GetNetworkManager(), manager))
                {
                    return behaviour;
                }
            }
            return null;
        }

        public List<ModdablePlayerController> HostControllers()
        {
            return FindAllOn<ModdablePlayerController>(host);
        }

        public List<T> FindAllOn<T>(HawkNetworkManager manager) where T : HawkNetworkBehaviour
        {
            var list = new List<T>();
            foreach (T behaviour in UnityEngine.Object.FindObjectsOfType<T>())
            {
                if (behaviour.networkObject != null && ReferenceEquals(behaviour.networkObject.GetNetworkManager(), manager))
                {
                    list.Add(behaviour);
                }
            }
            return list;
        }

        /// <summary>The spawned props on the host, oldest first.</summary>
        public List<StaticObject> Props(HawkNetworkManager manager = null)
        {
            var props = new List<StaticObject>();
            foreach (StaticObject prop in UnityEngine.Object.FindObjectsOfType<StaticObject>())
            {
                if (prop.name.StartsWith("Crate") && prop.networkObject != null && ReferenceEquals(prop.networkObject.GetNetworkManager(), manager ?? host))
                {
                    props.Add(prop);
                }
            }
            props.Sort((a, b) => a.networkObject.GetNetworkID().CompareTo(b.networkObject.GetNetworkID()));
            return props;
        }

        /// <summary>A copy on the client of the host's object.</summary>
        public T OnClient<T>(T hostObject) where T : HawkNetworkBehaviour
        {
            T copy = null;
            if (!NetTest.Pump(() => (copy = client.FindNetworkBehaviour<T>(hostObject.networkObject.GetNetworkID())) != null))
            {
                throw new InvalidOperationException("No copy of " + hostObject.name + " on the client: " + string.Join(" | ", NetTest.Errors));
            }
            return copy;
        }

        public ModdablePlayerController HostPlayer => HostControllers().Find(x => x.networkObject.GetOwner().IsHost);

        public ModdablePlayerController ClientPlayerOnHost => HostControllers().Find(x => !x.networkObject.GetOwner().IsHost);

        /// <summary>The sandbox canvas the player's UI holds.</summary>
        public UIPlayerBasedSandBoxMenuCanvas CanvasOf(PlayerController controller)
        {
            foreach (UIPlayerBasedSandBoxMenuCanvas canvas in UnityEngine.Object.FindObjectsOfType<UIPlayerBasedSandBoxMenuCanvas>())
            {
                if (canvas.GetPlayerController() == controller)
                {
                    return canvas;
                }
            }
            return null;
        }

        /// <summary>
        /// The player's character, which the mod's gamemode spawns at its spawn point when the
        /// controller spawns; with a client, once the client has its copy. The host's game
        /// instance lists only the host's characters, as the host's own game would: one process
        /// holds the client's copies too.
        /// </summary>
        public PlayerCharacter SpawnCharacter(PlayerController controller)
        {
            NetTest.Pump(() => controller.GetPlayerCharacter() && (!client || client.FindNetworkBehaviour<PlayerCharacter>(controller.GetPlayerCharacter().networkObject.GetNetworkID())));
            if (client)
            {
                FindAllOn<PlayerCharacter>(client).ForEach(UnitySingleton<GameInstance>.Instance.Unassign);
            }
            return controller.GetPlayerCharacter();
        }

        public void Dispose()
        {
            if (client)
            {
                client.Disconnect();
            }
            if (host)
            {
                host.Disconnect();
            }
            NetTest.Shutdown(host);
            NetTest.ResetSceneQueue();
            ResetManagerStatics();
            DropDeadStaticHandlers();
            HawkNetworkManager.HawkNetworkManagerType = previousManagerType ?? HawkNetworkManager.HawkNetworkManagerType;
        }
    }
}

namespace Game.Tests.Sandbox
{
    /// <summary>What a player sees and does on the sandbox canvas.</summary>
    public static class SandboxUI
    {
        public static void Press(UIPlayerBasedSandBoxMenuCanvas canvas, string action)
        {
            Rewired.Player player = canvas.GetRewiredPlayer();
            player.SetButtonStandIn(action, true);
            NetTest.PumpFrames(2);
            player.SetButtonStandIn(action, false);
            // The panel's open or close animation takes 0.2 s.
            NetTest.PumpFrames(20);
        }

        public static string Title(UIPlayerBasedSandBoxMenuCanvas canvas)
        {
            return CabinetKit.Get<TextMeshProUGUI>(canvas, "menuTitleText").text;
        }

        public static List<UIPlayerBasedSandBoxTextMenuButton> TextButtons(UIPlayerBasedSandBoxMenuCanvas canvas)
        {
            UIPlayerBasedSandBoxTextMenu menu = CabinetKit.Get<UIPlayerBasedSandBoxTextMenu>(canvas, "textMenu");
            return CabinetKit.Get<List<UIPlayerBasedSandBoxTextMenuButton>>(menu, "menuButtons").FindAll(x => x && menu.IsShowing());
        }

        public static List<UIPlayerBasedSandBoxIconMenuButton> IconButtons(UIPlayerBasedSandBoxMenuCanvas canvas)
        {
            UIPlayerBasedSandBoxIconMenu menu = CabinetKit.Get<UIPlayerBasedSandBoxIconMenu>(canvas, "iconMenu");
            return CabinetKit.Get<List<UIPlayerBasedSandBoxIconMenuButton>>(menu, "menuButtons").FindAll(x => x && menu.IsShowing());
        }

        public static List<string> Entries(UIPlayerBasedSandBoxMenuCanvas canvas)
        {
            return TextButtons(canvas).ConvertAll(x => CabinetKit.Get<TextMeshProUGUI>(x, "titleText").text);
        }

        public static void Choose(UIPlayerBasedSandBoxMenuCanvas canvas, string entry)
        {
            UIPlayerBasedSandBoxTextMenuButton button = TextButtons(canvas).Find(x => CabinetKit.Get<TextMeshProUGUI>(x, "titleText").text == entry);
            if (!button)
            {
                throw new InvalidOperationException("No entry '" + entry + "' in " + string.Join(", ", Entries(canvas)));
            }
            button.GetComponent<Button>().onClick.Invoke();
            NetTest.PumpFrames(2);
        }

        public static void ChooseIcon(UIPlayerBasedSandBoxMenuCanvas canvas, int index)
        {
            IconButtons(canvas)[index].GetComponent<Button>().onClick.Invoke();
            NetTest.PumpFrames(2);
        }

        public static void Back(UIPlayerBasedSandBoxMenuCanvas canvas)
        {
            CabinetKit.Get<Button>(canvas, "backButton").onClick.Invoke();
            NetTest.PumpFrames(20);
        }

        public static bool IsOpen(UIPlayerBasedSandBoxMenuCanvas canvas)
        {
            return CabinetKit.Get<bool>(canvas, "bOpen");
        }
    }
}
