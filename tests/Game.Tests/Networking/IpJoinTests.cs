using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Game.Tests.Cabinets;
using Game.Tests.Start;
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
    /// field and hosts the arcade lobby or the island; the client types the host's address and
    /// presses the local join button.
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
        /// Types the address into the IP field and presses the local join button; as a join from an
        /// invite, the first world and its first player are picked first, and the player answers No
        /// to the tutorial when the world asks (a new one, not saved with its answer yet).
        /// </summary>
        public static void Join(string address, bool tutorialAsked = true)
        {
            var (ip, join) = MainMenu();
            ip.text = address;
            MenuPlayer.Press(join);
            MenuPlayer.PickWorldAndPlayer();
            if (tutorialAsked)
            {
                MenuPlayer.DeclineTutorial();
            }
        }

        /// <summary>Waits for the prompt that tells of a failed join or a kick, clicks its one button and returns its title.</summary>
        public static string OneButtonPrompt()
        {
            UIGenericPrompt prompt = CabinetKit.Get<UIGenericPrompt>(UIPromptsCanvas.Instance, "genericPrompt");
            Assert.True(NetTest.Pump(() => prompt.IsShowing(), 10000), "no prompt: " + string.Join(" | ", NetTest.Errors));
            List<GameObject> buttons = CabinetKit.Get<List<GameObject>>(prompt, "buttons");
            Assert.Single(buttons);
            string title = CabinetKit.Get<TMPro.TextMeshProUGUI>(prompt, "titleText").text;
            MenuPlayer.Press(buttons[0].GetComponent<Button>());
            return title;
        }

        /// <summary>Every character this peer holds, by network id: where its body is, the name on its tag and the vehicle it drives.</summary>
        public static string Characters()
        {
            return string.Join(", ", UnityEngine.Object.FindObjectsOfType<PlayerCharacter>().Where(x => x.networkObject != null).OrderBy(x => x.networkObject.GetNetworkID())
                .Select(x => "#" + x.networkObject.GetNetworkID() + " at " + x.GetPlayerPosition().ToString("F1") + " named " + NameOn(x)
                    + (Driven(x.GetPlayerController()) ? " driving #" + Driven(x.GetPlayerController()).networkObject.GetNetworkID() : "")));
        }

        /// <summary>The vehicle (an enter/exit action) that this peer has the player drive, if any.</summary>
        private static ActionEnterExitInteract Driven(PlayerController player)
        {
            return UnityEngine.Object.FindObjectsOfType<ActionEnterExitInteract>().FirstOrDefault(x => player && x.networkObject != null && x.GetDriverController() == player);
        }

        /// <summary>
        /// Runs a second's frames (a camera comes down from high above to its player first) and returns whose name tags
        /// this peer's camera rendered in the last (a tag renders when its renderers are not forced off): its own
        /// player's, and how many of the others'.
        /// </summary>
        public static string Tags()
        {
            string tags = null;
            Action<GameplayCamera> rendered = camera =>
            {
                bool Shown(PlayerCharacter x) => CabinetKit.Get<CharacterNameTag>(x, "characterNameTag").GetComponentsInChildren<Renderer>().Any(y => !y.forceRenderingOff);
                PlayerCharacter own = camera.GetPlayerController() ? camera.GetPlayerController().GetPlayerCharacter() : null;
                PlayerCharacter[] others = UnityEngine.Object.FindObjectsOfType<PlayerCharacter>().Where(x => x != own).ToArray();
                tags = "own tag " + (own && Shown(own) ? "shown" : "hidden") + ", others' shown " + others.Count(Shown) + " of " + others.Length;
            };
            GameplayCameraManager.Instance.onCameraPreRender.AddCallback(rendered);
            NetTest.PumpFrames(60);
            GameplayCameraManager.Instance.onCameraPreRender.RemoveCallback(rendered);
            return tags;
        }

        /// <summary>The picture of the player's character: its portrait camera's render texture.</summary>
        internal static Texture Portrait(PlayerController player)
        {
            return player.GetPlayerCharacter().GetPlayerRenderTextureCamera().GetRenderTexture();
        }

        /// <summary>
        /// The pictures over the players on this peer's gameplay canvas: how many of the others have one holding their portrait,
        /// and whether one shows over its own player.
        /// </summary>
        private static string Pictures()
        {
            PlayerController own = UnityEngine.Object.FindObjectsOfType<PlayerController>().First(x => x.IsLocal());
            var pictures = CabinetKit.Get<UIPlayerBasedGameplayPlayerCharacterCamManager>(own.GetPlayerBasedUI().GetUIGameplayCanvas(), "characterCamManager");
            PlayerCharacter[] others = UnityEngine.Object.FindObjectsOfType<PlayerCharacter>().Where(x => x != own.GetPlayerCharacter()).ToArray();
            bool Over(PlayerCharacter x) => pictures.GetCharacterCam(x) && CabinetKit.Get<RawImage>(pictures.GetCharacterCam(x), "rawImage").texture == Portrait(x.GetPlayerController());
            bool Shown(PlayerCharacter x) => pictures.GetCharacterCam(x) && CabinetKit.Get<RectTransform>(pictures.GetCharacterCam(x), "playerUI").gameObject.activeInHierarchy;
            return "others' pictures " + others.Count(Over) + " of " + others.Length + ", own picture " + (Shown(own.GetPlayerCharacter()) ? "shown" : "hidden");
        }

        private static string NameOn(PlayerCharacter character)
        {
            return CabinetKit.Get<CharacterNameTag>(character, "characterNameTag")?.GetComponent<TMPro.TextMeshPro>().text;
        }

        /// <summary>
        /// The client: joins through the main menu (first, when asked, at the address given, which
        /// fails: with the IP field left empty, or at a port nobody listens on, cancelled on the
        /// joining notice while it tries), reports what it sees (and the errors it logged) once the
        /// host's place has arrived with it (the arcade lobby's objects, or its own character on
        /// the island) with every player's controller and every character where the host has it,
        /// then leaves when told to.
        /// </summary>
        public static string RunClient(int port, string first, int players, Func<string> hostCharacters, Func<bool> leave, Action<string> seen)
        {
            string data = Boot();
            if (first != null)
            {
                Join(first);
                if (first != "")
                {
                    MenuPlayer.Press(UIPromptsCanvas.Instance.transform.Find("NetworkJoining/Cancel").GetComponent<Button>());
                }
                Assert.Equal("Failed to connect", OneButtonPrompt());
                Assert.Equal(WobblyNetworkManager.ServerType.None, WobblyNetworkManager.Instance.GetServerType());
            }
            // A failed join saves the world (at most every 10 s): after the wrong port's tries it is saved with its answer.
            Join("127.0.0.1:" + port, string.IsNullOrEmpty(first));

            string saw = "nothing";
            Guid intro = Guid.Parse(Program.IntroMissionId);
            NetTest.Pump(() =>
            {
                ArcadeLobby lobby = UnityEngine.Object.FindObjectOfType<ArcadeLobby>();
                PlayerController[] controllers = UnityEngine.Object.FindObjectsOfType<PlayerController>();
                PlayerController own = controllers.FirstOrDefault(x => x.IsLocal());
                // The host's RPC to the owner of a new controller: the game state is ready.
                bool gameState = own && CabinetKit.Get<BaseGameState>(own, "gameState");
                // A new world plays the island's intro first (no character until it ends): the player reads its page and goes on.
                WorldMissionManager missions = UnityEngine.Object.FindObjectOfType<WorldMissionManager>();
                UIMissionCutscenePages cutscene = UnityEngine.Object.FindObjectOfType<UIMissionCutscenePages>();
                if (own && cutscene && cutscene.IsShowing())
                {
                    own.GetPlayerControllerInputManager().GetRewiredPlayer().SetButtonStandIn("UISubmit", Time.frameCount % 2 == 0);
                }
                bool introDone = missions && missions.GetMission(intro) && !missions.IsMissionActive(intro);
                bool arrived = lobby ? lobby.networkObject != null : own && own.GetPlayerCharacter() && introDone;
                // Each controller knows its player's name and follows its character (or the vehicle it drives), which knows the controller and shows the name on its tag.
                int linked = controllers.Count(x => x.GetPlayerName() != null && x.GetPlayerCharacter() && x.GetPlayerCharacter().GetPlayerController() == x
                    && x.GetPlayerTransform() == (Driven(x) ? Driven(x).transform : x.GetPlayerCharacter().GetPlayerTransform()) && NameOn(x.GetPlayerCharacter()) == x.GetPlayerName());
                string characters = Characters(), host = hostCharacters();
                // In the lobby, the host stood on a ready plate before the client came.
                bool hostReady = controllers.Any(x => x is ArcadeLobbyPlayerController arcade && !x.IsLocal() && arcade.IsArcadePlayerReady());
                saw = "scene " + SceneManager.GetActiveScene().path
                    + (lobby ? ", lobby " + arrived + ", host ready " + hostReady : ", character " + arrived)
                    + ", controllers " + controllers.Length + " (own " + controllers.Count(x => x.IsLocal()) + ", linked " + linked + ")"
                    + ", game state " + gameState + ", characters " + (characters == host ? "as on the host" : characters + " (host: " + host + ")");
                return arrived && controllers.Length == players && linked == players && gameState && (!lobby || hostReady) && characters == host;
            }, 20000);
            seen(saw + ", " + Tags() + ", " + Pictures() + "; errors: " + string.Join(" | ", NetTest.Errors));

            while (!leave() && WobblyNetworkManager.Instance.GetServerType() != WobblyNetworkManager.ServerType.None)
            {
                EngineLoop.Step();
                Thread.Sleep(1);
            }
            string result = "left";
            if (leave())
            {
                WobblyNetworkManager.Instance.Disconnect();
                NetTest.PumpFrames(10);
            }
            else
            {
                // Kicked: back on the main menu, where a prompt says so.
                Assert.True(NetTest.Pump(() => SceneManager.GetActiveScene().path == Program.MainMenuScene && UnityEngine.Object.FindObjectOfType<UIMainMenu>() && UnityEngine.Object.FindObjectOfType<UIMainMenu>().IsShowing(), 10000), "not back on the main menu");
                result = "kicked, told: " + OneButtonPrompt() + "; errors: " + string.Join(" | ", NetTest.Errors);
            }
            Directory.Delete(data, true);
            return result;
        }

        /// <summary>
        /// The host's side of a client's visit: starts the client, waits until the client has seen
        /// the host's place and the host holds the client's loaded player, checks both, then lets
        /// the client leave and waits until it has gone. When a later client's sight is expected, a
        /// second client joins once the first has its character and the host has done what it does
        /// meanwhile, and checks what it sees; then the host kicks the first (see Kick) and the second leaves.
        /// </summary>
        public static void Visit(ushort port, string first, string expected, string laterExpected = null, Action meanwhile = null)
        {
            bool leave = false;
            string seen = null;
            // Where the host has each character, as the host's frames leave it.
            string characters = Characters();
            var client = NetTest.StartPeer(typeof(IpJoinSession), nameof(RunClient), (int)port, first, 2, (Func<string>)(() => characters), (Func<bool>)(() => leave), (Action<string>)(x => seen = x));
            HawkNetworkManager host = HawkNetworkManager.DefaultInstance;
            PlayerController Remote() => UnityEngine.Object.FindObjectsOfType<PlayerController>().FirstOrDefault(x => !x.IsLocal());
            // The client's controller reports to the host that its player has loaded.
            Assert.True(NetTest.Pump(() => (characters = Characters()) != null && seen != null && Remote() && Remote().HasPlayerLoaded(), 60000), "host: players " + host.GetPlayers().Count + ", client: " + (client.IsCompleted ? client.Result : seen ?? "running"));
            Assert.Equal(expected, seen);
            // The client's character stays with it on the host, with its name on its tag.
            NetTest.PumpFrames(120);
            Assert.True(Remote().GetPlayerCharacter(), "host: no character for the client");
            Assert.Equal(Remote().GetPlayerName(), NameOn(Remote().GetPlayerCharacter()));
            Assert.Equal("own tag hidden, others' shown 1 of 1", Tags());
            PlayerController visitor = Remote();
            meanwhile?.Invoke();
            string laterSeen = null;
            var later = laterExpected == null ? null : NetTest.StartPeer(typeof(IpJoinSession), nameof(RunClient), (int)port, null, 3, (Func<string>)(() => characters), (Func<bool>)(() => leave), (Action<string>)(x => laterSeen = x));
            if (later != null)
            {
                Assert.True(NetTest.Pump(() => (characters = Characters()) != null && (laterSeen != null || later.IsCompleted), 60000), "later client: running");
                Assert.Equal(laterExpected, laterSeen ?? later.Result);
                Kick(visitor);
                Assert.True(NetTest.Pump(() => client.IsCompleted && host.GetPlayers().Count == 2, 10000), "the kicked client: " + (client.IsCompleted ? client.Result : "running"));
                // The Multiplayer menu's players are the two left.
                UIMultiplayerMenuPlayerButton[] buttons = CabinetKit.Get<UIMultiplayerMenuPlayerButton[]>(UnitySingleton<UIMultiplayerMenuCanvas>.Instance, "playerButtons");
                Assert.Equal(2, UnitySingleton<GameInstance>.Instance.GetPlayerControllers().Count);
                Assert.Equal(UnitySingleton<GameInstance>.Instance.GetPlayerControllers(), buttons.Where(x => x.transform.Find("playerButton").gameObject.activeSelf).Select(x => CabinetKit.Get<PlayerController>(x, "playerController")));
            }

            leave = true;
            Assert.True(NetTest.Pump(() => client.IsCompleted && (later == null || later.IsCompleted) && host.GetPlayers().Count == 1 && !Remote(), 10000));
            // The kicked client is back on the main menu, told why.
            Assert.Equal(later == null ? "left" : "kicked, told: Kicked; errors: ", client.Result);
            Assert.Empty(NetTest.Errors);
        }

        /// <summary>
        /// The host, by pad, pauses (the pause menu lists each player by name and picture, a picture of their own),
        /// opens the Multiplayer menu, which starts on the host's own player (a button per player with their picture),
        /// goes down to the visitor's player, whose menu (with their picture) starts on Back, goes up to Kick and presses it.
        /// </summary>
        private static void Kick(PlayerController visitor)
        {
            Rewired.Player input = UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController().GetPlayerControllerInputManager().GetRewiredPlayer();
            input.controllers.SetLastActiveControllerStandIn(Rewired.ReInput.controllers.ConnectJoystickStandIn("Pad", Guid.NewGuid()));
            ConstantEventSystem shared = UnitySingleton<ConstantEventSystem>.Instance;
            MenuPlayer.Tap(input, "UIPause");
            List<PlayerController> players = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
            UIPauseMenuPlayerData[] rows = UnitySingleton<UIPauseMenuCanvas>.Instance.GetComponentsInChildren<UIPauseMenuPlayerData>();
            Assert.Equal(players.Select(x => x.GetPlayerName()), rows.Select(x => CabinetKit.Get<TMPro.TextMeshProUGUI>(x, "playerNameText").text));
            Assert.Equal(players.Count, players.Select(Portrait).Distinct().Count());
            Assert.Equal(players.Select(Portrait), rows.Select(x => CabinetKit.Get<RawImage>(x, "playerIconImage").texture));
            foreach (string option in new[] { "Respawn", "Map", "MultiplayerMenu" })
            {
                MenuPlayer.Push(input, "UIVertical", -1f);
                Assert.Equal(option, shared.GetSelected().name);
            }
            MenuPlayer.Submit(input, shared);
            UIMultiplayerMenuCanvas menu = UnitySingleton<UIMultiplayerMenuCanvas>.Instance;
            Assert.Equal(players.Select(Portrait), CabinetKit.Get<UIMultiplayerMenuPlayerButton[]>(menu, "playerButtons").Where(x => x.transform.Find("playerButton").gameObject.activeSelf)
                .Select(x => CabinetKit.Get<RawImage>(x, "playerRenderImage").texture));
            UIMultiplayerMenuPlayerButton Player() => shared.GetSelected().GetComponentInParent<UIMultiplayerMenuPlayerButton>();
            Assert.Equal(UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController(), CabinetKit.Get<PlayerController>(Player(), "playerController"));
            MenuPlayer.Push(input, "UIVertical", -1f);
            Assert.Equal(visitor, CabinetKit.Get<PlayerController>(Player(), "playerController"));
            MenuPlayer.Submit(input, shared);
            Assert.Equal("backButton", shared.GetSelected().name);
            Assert.Same(Portrait(visitor), CabinetKit.Get<RawImage>(CabinetKit.Get<UIMultiplayerMenuPlayerMenu>(menu, "playerMenu"), "playerImage").texture);
            MenuPlayer.Push(input, "UIVertical", 1f);
            Assert.Equal("kickButton", shared.GetSelected().name);
            MenuPlayer.Submit(input, shared);
        }
    }

    [Collection("Networking")]
    public class IpJoinTests
    {
        [Fact]
        public void AClientJoinsByIpFromTheMainMenuAndGetsTheHostsLobby() => Isolated.Run(typeof(IpJoinTests), nameof(HostAndJoin));

        private static void HostAndJoin() => HostLobbyAndJoin(null);

        [Fact]
        public void AClientThatJoinsWithTheIpFieldEmptyIsToldAndThenJoinsAtTheRightAddress() => Isolated.Run(typeof(IpJoinTests), nameof(EmptyFieldThenJoin));

        private static void EmptyFieldThenJoin() => HostLobbyAndJoin("");

        // The host: what the arcade menu's host button starts, at the address typed into the IP field; the game asks whether to play the tutorial, the player answers No.
        private static void HostLobbyAndJoin(string first)
        {
            string data = IpJoinSession.Boot();
            ushort port = NetTest.FreePort();
            IpJoinSession.MainMenu().ip.text = "127.0.0.1:" + port;
            UnitySingleton<GameInstance>.Instance.Play(true, LoadScene.Arcade_Lobby, WobblyNetworkFilter.Arcade);
            UIGenericPrompt prompt = CabinetKit.Get<UIGenericPrompt>(UIPromptsCanvas.Instance, "genericPrompt");
            EngineLoop.Run(30);
            CabinetKit.Get<List<GameObject>>(prompt, "buttons")[1].GetComponent<Button>().onClick.Invoke();
            string lobbyScene = UnitySingleton<GameInstance>.Instance.GetSceneData(LoadScene.Arcade_Lobby).GetPath();
            PlayerController player = null;
            Assert.True(NetTest.Pump(() => SceneManager.GetActiveScene().path == lobbyScene && (player = UnityEngine.Object.FindObjectOfType<PlayerController>()) && player.GetPlayerCharacter()));
            NetTest.PumpFrames(60);
            Game.Tests.Arcade.ArcadeLobbyTests.StandOnPlate(0, player);
            Assert.True(NetTest.Pump(() => ((ArcadeLobbyPlayerController)player).IsArcadePlayerReady(), 3000), "the host is not ready on its plate");
            IpJoinSession.Visit(port, first, "scene " + lobbyScene + ", lobby True, host ready True, controllers 2 (own 1, linked 2), game state True, characters as on the host, own tag hidden, others' shown 1 of 1, others' pictures 1 of 1, own picture hidden; errors: ");
            Directory.Delete(data, true);
        }

        [Fact]
        public void AClientJoinsTheHostedIslandByIpAndGetsItsCharacter() => Isolated.Run(typeof(IpJoinTests), nameof(HostIslandAndJoin));

        // The host: Play, Host, a world and its player, no tutorial.
        private static void HostIslandAndJoin()
        {
            string data = IpJoinSession.Boot();
            ushort port = NetTest.FreePort();
            IpJoinSession.MainMenu().ip.text = "127.0.0.1:" + port;
            MenuPlayer.Press("MainMenu-Canvas/MainMenu/Content/Play");
            MenuPlayer.Press("World-Canvas/Host");
            MenuPlayer.PickWorldAndPlayer();
            MenuPlayer.DeclineTutorial();
            // The host's character moved as the engine's physics moves it: its hip's rigidbody.
            MenuPlayer.IslandPlayer(NetTest.Errors).GetPlayerCharacter().GetHipRigidbody().position = new Vector3(12f, 1.5f, -7f);
            IpJoinSession.Visit(port, null, "scene " + Program.WobblyIslandScene + ", character True, controllers 2 (own 1, linked 2), game state True, characters as on the host, own tag hidden, others' shown 1 of 1, others' pictures 1 of 1, own picture hidden; errors: ",
                "scene " + Program.WobblyIslandScene + ", character True, controllers 3 (own 1, linked 3), game state True, characters as on the host, own tag hidden, others' shown 1 of 2, others' pictures 2 of 2, own picture hidden; errors: ", () =>
                {
                    // Meanwhile the host gets into the car that the island's traffic brought onto its road, 30 m off the
                    // players' start: beyond the 20 m within which the later client's camera shows the host's tag.
                    PlayerController host = UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController();
                    PlayerNPCVehicle driver = null;
                    PlayerVehicleRoad car = null;
                    Assert.True(NetTest.Pump(() => (driver = UnityEngine.Object.FindObjectOfType<PlayerNPCVehicle>()) && driver.GetActiveSeat() && (car = driver.GetActiveSeat().GetComponentInParent<PlayerVehicleRoad>()), 20000), "no traffic");
                    MenuPlayer.Interact(host, car.GetComponent<ActionEnterExitInteract>());
                    Assert.True(NetTest.Pump(() => car.GetDriverPlayerController() == host), "the host is not driving");
                });
            Directory.Delete(data, true);
        }

        [Fact]
        public void AJoinAtAPortNobodyListensOnCancelledShowsTheFailedToConnectPromptAndTheNextJoinStays() => Isolated.Run(typeof(IpJoinTests), nameof(WrongPort));

        private static void WrongPort() => HostLobbyAndJoin("127.0.0.1:" + NetTest.FreePort());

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
