using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Game.Tests.Cabinets;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Networking
{
    /// <summary>
    /// Hosting and joining over IP as a development build does it: each side is a start of the
    /// program on the LiteNetLib setting (the client in a load context of its own, as a second
    /// copy of the game), booted to the main menu. The host types its address into the menu's IP
    /// field and hosts the arcade lobby; the client types the host's address and presses the
    /// local join button.
    /// </summary>
    public static class IpJoinSession
    {
        public const string LobbyScenePath = "Assets/Arcade/ArcadeLobby/Scenes/ArcadeLobby.unity";

        /// <summary>Starts the program on the LiteNetLib setting and runs it to the main menu.</summary>
        public static void Boot()
        {
            NetTest.CaptureErrors();
            string data = Path.Combine(Path.GetTempPath(), "ipjoin-" + Guid.NewGuid().ToString("N"));
            Program.Run(new[] { "--frames", "0", "--data", data, "--network", "lite" });
            RegisterLobby();
            if (!EngineLoop.RunUntil(() => UnitySingleton<PersistentContentManager>.Instance.IsLoaded() && SceneManager.GetActiveScene().path == "Game/Scenes/MainMenu.unity"))
            {
                throw new InvalidOperationException("The program did not boot to the main menu: " + string.Join(" | ", NetTest.Errors));
            }
        }

        /// <summary>
        /// What the lobby holds for this job: the lobby's network object and its gamemode, and the
        /// network prefabs the gamemode spawns (asset ids fixed, as both copies of the game share
        /// them).
        /// </summary>
        private static void RegisterLobby()
        {
            SceneManager.RegisterScene("Assets/Game/Scenes/MainMenu.unity");
            SceneManager.RegisterScene(LobbyScenePath, scene =>
            {
                var lobby = new GameObject("ArcadeLobby");
                lobby.SetActive(false);
                lobby.AddComponent<ArcadeLobby>();
                var gamemode = new GameObject("Gamemode");
                gamemode.SetActive(false);
                gamemode.AddComponent<ArcadeLobbyGamemode>();
                SceneManager.WakeSceneObjects(lobby, gamemode);
            });

            var references = new List<AssetReference>();
            void NetworkPrefab(string address, string assetId, Type component)
            {
                GameObject prefab = EngineLoop.NewPrefab(Path.GetFileNameWithoutExtension(address), component);
                CabinetKit.Set(prefab.GetComponent<HawkNetworkBehaviour>(), "assetID", assetId);
                Addressables.Register(address, prefab);
                Addressables.Register(assetId, prefab);
                references.Add(new AssetReference(assetId));
            }
            NetworkPrefab("Game/Prefabs/Player/Controllers/PlayerController.prefab", "6f1c3a52-8d0e-4b7a-9c21-5e4d7b8a9f01", typeof(ArcadeLobbyPlayerController));
            NetworkPrefab("Game/Prefabs/GameState/BaseGameState.prefab", "6f1c3a52-8d0e-4b7a-9c21-5e4d7b8a9f02", typeof(BaseGameState));
            NetworkPrefab("Game/Prefabs/Manager/NotificationManager.prefab", "6f1c3a52-8d0e-4b7a-9c21-5e4d7b8a9f03", typeof(NotificationManager));
            NetworkPrefab("Game/Prefabs/Manager/RewardManager.prefab", "6f1c3a52-8d0e-4b7a-9c21-5e4d7b8a9f04", typeof(RewardManager));
            NetworkPrefab("Arcade/Sandbox/Prefabs/Manager/SandboxManager.prefab", "6f1c3a52-8d0e-4b7a-9c21-5e4d7b8a9f05", typeof(SandboxManager));
            var behaviours = ScriptableObject.CreateInstance<WobblyNetworkBehavioursData>();
            CabinetKit.Set(behaviours, "networkBehaviourReferences", references.ToArray());
            Addressables.Register("Game/RegisteredBehaviours.asset", behaviours);
            GameObject playerUI = EngineLoop.NewPrefab("Player-Based-UI", typeof(PlayerBasedUI));
            GameObject gameplay = CabinetKit.Child(playerUI, "Gameplay-Canvas", Vector3.zero);
            UIPlayerBasedGameplayCanvas gameplayCanvas = gameplay.AddComponent<UIPlayerBasedGameplayCanvas>();
            CabinetKit.Set(gameplayCanvas, "externalCanvas", CabinetKit.Child(gameplay, "External", Vector3.zero).AddComponent<UIPlayerBasedCanvas>());
            CabinetKit.Set(playerUI.GetComponent<PlayerBasedUI>(), "gameplayCanvas", gameplayCanvas);
            Addressables.Register("Game/Prefabs/UI/Player-Based-UI.prefab", playerUI);
        }

        /// <summary>The main menu's development IP field and local join button.</summary>
        public static (InputField ip, Button join) MainMenu()
        {
            var root = new GameObject("MainMenu");
            root.SetActive(false);
            UIMainMenu menu = root.AddComponent<UIMainMenu>();
            InputField ip = CabinetKit.Child(root, "IpInputDev", Vector3.zero).AddComponent<InputField>();
            CabinetKit.Set(menu, "ipInputDev", ip);
            Button join = CabinetKit.Child(root, "LocalJoinButton", Vector3.zero).AddComponent<Button>();
            join.onClick.AddListener(menu.OnLocalJoinButtonClicked);
            SceneManager.WakeSceneObjects(root);
            return (ip, join);
        }

        /// <summary>
        /// The client: joins through the main menu, reports what it sees once the lobby's objects
        /// have arrived, leaves when told to; returns what it saw and the errors it logged.
        /// </summary>
        public static string RunClient(int port, Func<bool> leave, Action seen)
        {
            Boot();
            var (ip, join) = MainMenu();
            ip.text = "127.0.0.1:" + port;
            join.onClick.Invoke();

            string saw = "nothing";
            NetTest.Pump(() =>
            {
                ArcadeLobby lobby = UnityEngine.Object.FindObjectOfType<ArcadeLobby>();
                PlayerController[] controllers = UnityEngine.Object.FindObjectsOfType<PlayerController>();
                // The host's answer to the players' lobby state: the lobby's countdown RPC.
                bool countdown = lobby && CabinetKit.Get<Coroutine>(lobby, "countdownCoroutine") != null;
                saw = "scene " + SceneManager.GetActiveScene().path
                    + ", lobby " + (lobby && lobby.networkObject != null)
                    + ", controllers " + controllers.Length + " (own " + controllers.Count(x => x.IsLocal()) + ")"
                    + ", countdown " + countdown;
                return lobby && lobby.networkObject != null && controllers.Length == 2 && countdown;
            }, 20000);
            seen();

            while (!leave())
            {
                EngineLoop.Step();
                Thread.Sleep(1);
            }
            WobblyNetworkManager.Instance.Disconnect();
            NetTest.PumpFrames(10);
            return saw + "; errors: " + string.Join(" | ", NetTest.Errors);
        }
    }

    [Collection("Networking")]
    public class IpJoinTests
    {
        [Fact]
        public void AClientJoinsByIpFromTheMainMenuAndGetsTheHostsLobby() => Isolated.Run(typeof(IpJoinTests), nameof(HostAndJoin));

        private static void HostAndJoin()
        {
            IpJoinSession.Boot();
            ushort port = NetTest.FreePort();
            IpJoinSession.MainMenu().ip.text = "127.0.0.1:" + port;
            // The player's world, picked in the slot selector; its tutorial done in an earlier run.
            bool slotSet = false;
            SaveGameManager.Instance.SetActiveSlot(slot => slotSet = true, 1);
            Assert.True(NetTest.Pump(() => slotSet));
            string tutorial = Guid.NewGuid().ToString();
            CabinetKit.Set(UnitySingleton<GameInstance>.Instance, "tutorialMissionid", tutorial);
            SaveGameManager.Instance.GetSaveMissionData().Complete(Guid.Parse(tutorial));

            UnitySingleton<GameInstance>.Instance.Play(true, LoadScene.Arcade_Lobby, WobblyNetworkFilter.Arcade);
            Assert.True(NetTest.Pump(() => SceneManager.GetActiveScene().path == IpJoinSession.LobbyScenePath && UnityEngine.Object.FindObjectOfType<PlayerController>()));

            bool leave = false, seen = false;
            var client = NetTest.StartPeer(typeof(IpJoinSession), nameof(IpJoinSession.RunClient), (int)port, (Func<bool>)(() => leave), (Action)(() => seen = true));
            HawkNetworkManager host = HawkNetworkManager.DefaultInstance;
            PlayerController Remote() => UnityEngine.Object.FindObjectsOfType<PlayerController>().FirstOrDefault(x => !x.IsLocal());
            Assert.True(NetTest.Pump(() => seen && Remote() && Remote().HasPlayerLoaded(), 30000), "host: players " + host.GetPlayers().Count + ", " + (client.IsCompleted ? client.Exception?.ToString() ?? client.Result : "client running"));

            leave = true;
            Assert.True(NetTest.Pump(() => client.IsCompleted && host.GetPlayers().Count == 1 && !Remote(), 10000));
            Assert.Equal("scene " + IpJoinSession.LobbyScenePath + ", lobby True, controllers 2 (own 1), countdown True; errors: ", client.Result);
            Assert.Empty(NetTest.Errors);
        }

        [Fact]
        public void RichPresenceLetsALiteNetLibHostConnect() => Isolated.Run(typeof(IpJoinTests), nameof(RichPresenceOnLiteConnect));

        // Rich presence follows the connection; it has a Steam lobby to show only on Steam.
        private static void RichPresenceOnLiteConnect()
        {
            EngineLoop.Reset();
            NetTest.CaptureErrors();
            HawkNetworkManager.HawkNetworkManagerType = typeof(LiteNetworkManager);
            RichPresenceManager.TouchInstance();
            var host = (LiteNetworkManager)HawkNetworkManager.DefaultInstance;
            try
            {
                host.HostServer(4, NetTest.FreePort());
                Assert.True(host.IsConnected());
                Assert.Empty(NetTest.Errors);
            }
            finally
            {
                NetTest.Shutdown(host);
            }
        }
    }
}
