using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Game.Tests.Cabinets;
using HawkNetworking;
using UnityEngine;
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
        /// <summary>Starts the program on the LiteNetLib setting and runs it to the main menu; returns its data folder.</summary>
        public static string Boot()
        {
            NetTest.CaptureErrors();
            string data = Path.Combine(Path.GetTempPath(), "ipjoin-" + Guid.NewGuid().ToString("N"));
            Program.Run(new[] { "--frames", "300", "--data", data, "--network", "lite" });
            return data;
        }

        /// <summary>The main menu's development IP field and local join button.</summary>
        public static (InputField ip, Button join) MainMenu()
        {
            UIMainMenu menu = UnityEngine.Object.FindObjectOfType<UIMainMenu>();
            return (CabinetKit.Get<InputField>(menu, "ipInputDev"), menu.GetComponentsInChildren<Button>(true).First(x => x.name == "LocalJoin"));
        }

        /// <summary>
        /// The client: joins through the main menu, reports what it sees (and the errors it
        /// logged) once the lobby's objects have arrived, then leaves when told to.
        /// </summary>
        public static string RunClient(int port, Func<bool> leave, Action<string> seen)
        {
            string data = Boot();
            var (ip, join) = MainMenu();
            ip.text = "127.0.0.1:" + port;
            join.onClick.Invoke();

            string saw = "nothing";
            NetTest.Pump(() =>
            {
                ArcadeLobby lobby = UnityEngine.Object.FindObjectOfType<ArcadeLobby>();
                PlayerController[] controllers = UnityEngine.Object.FindObjectsOfType<PlayerController>();
                PlayerController own = controllers.FirstOrDefault(x => x.IsLocal());
                // The host's RPC to the owner of a new controller: the game state is ready.
                bool gameState = own && CabinetKit.Get<BaseGameState>(own, "gameState");
                saw = "scene " + SceneManager.GetActiveScene().path
                    + ", lobby " + (lobby && lobby.networkObject != null)
                    + ", controllers " + controllers.Length + " (own " + controllers.Count(x => x.IsLocal()) + ")"
                    + ", game state " + gameState;
                return lobby && lobby.networkObject != null && controllers.Length == 2 && gameState;
            }, 20000);
            seen(saw + "; errors: " + string.Join(" | ", NetTest.Errors));

            while (!leave())
            {
                EngineLoop.Step();
                Thread.Sleep(1);
            }
            WobblyNetworkManager.Instance.Disconnect();
            NetTest.PumpFrames(10);
            Directory.Delete(data, true);
            return "left";
        }
    }

    [Collection("Networking")]
    public class IpJoinTests
    {
        [Fact]
        public void AClientJoinsByIpFromTheMainMenuAndGetsTheHostsLobby() => Isolated.Run(typeof(IpJoinTests), nameof(HostAndJoin));

        private static void HostAndJoin()
        {
            string data = IpJoinSession.Boot();
            ushort port = NetTest.FreePort();
            IpJoinSession.MainMenu().ip.text = "127.0.0.1:" + port;
            // What the arcade menu's host button starts; the game asks whether to play the tutorial, the player answers No.
            UnitySingleton<GameInstance>.Instance.Play(true, LoadScene.Arcade_Lobby, WobblyNetworkFilter.Arcade);
            UIGenericPrompt prompt = CabinetKit.Get<UIGenericPrompt>(UIPromptsCanvas.Instance, "genericPrompt");
            EngineLoop.Run(30);
            CabinetKit.Get<List<GameObject>>(prompt, "buttons")[1].GetComponent<Button>().onClick.Invoke();
            string lobbyScene = UnitySingleton<GameInstance>.Instance.GetSceneData(LoadScene.Arcade_Lobby).GetPath();
            Assert.True(NetTest.Pump(() => SceneManager.GetActiveScene().path == lobbyScene && UnityEngine.Object.FindObjectOfType<PlayerController>()));

            bool leave = false;
            string seen = null;
            var client = NetTest.StartPeer(typeof(IpJoinSession), nameof(IpJoinSession.RunClient), (int)port, (Func<bool>)(() => leave), (Action<string>)(x => seen = x));
            HawkNetworkManager host = HawkNetworkManager.DefaultInstance;
            PlayerController Remote() => UnityEngine.Object.FindObjectsOfType<PlayerController>().FirstOrDefault(x => !x.IsLocal());
            // The client's controller reports to the host that its player has loaded.
            Assert.True(NetTest.Pump(() => seen != null && Remote() && Remote().HasPlayerLoaded(), 30000), "host: players " + host.GetPlayers().Count + ", client: " + (client.IsCompleted ? client.Result : seen ?? "running"));
            Assert.Equal("scene " + lobbyScene + ", lobby True, controllers 2 (own 1), game state True; errors: ", seen);

            leave = true;
            Assert.True(NetTest.Pump(() => client.IsCompleted && host.GetPlayers().Count == 1 && !Remote(), 10000));
            Assert.Equal("left", client.Result);
            Assert.Empty(NetTest.Errors);
            Directory.Delete(data, true);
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
