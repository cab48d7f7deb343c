/*
 * Tests the players inside arcade modes, launched from the lobby through its server calls rather
 * than its menus. Lobby starts a HostSession, loads the arcade lobby and waits for a lobby player.
 * Launch picks an official mode by index, switches the lobby to Game and waits for that scene. The
 * bodies cover the sandbox player spawning a prop and returning through the pause menu, a second
 * local pad player racing in WobbleRun, and a mod with no player prefabs of its own getting the
 * default mod players. PlainMod builds that mod's file and scene and is also used by the lobby
 * tests. Each body stops the session only after its assertions pass.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using Game.Tests.Sandbox;
using Game.Tests.Start;
using Game.Tests.WobbleRun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Arcade
{
    /// <summary>The players of the arcade's modes, launched from the start's lobby.</summary>
    public class ArcadePlayerTests
    {
        /// <summary>
        /// As in the other arcade tests, the fact passes only the body's type and name to
        /// Isolated.Run.
        /// </summary>
        [Fact]
        public void InTheSandboxThePlayerSpawnsAPropFromTheMenuAndReturnsToTheLobbyThroughThePauseMenu() => Isolated.Run(typeof(ArcadePlayerTests), nameof(SandboxPlayer));

        [Fact]
        public void ASecondLocalPlayerWhoJoinedInTheLobbyRacesInWobbleRun() => Isolated.Run(typeof(ArcadePlayerTests), nameof(SplitScreenRace));

        [Fact]
        public void AModWithNoPlayerPrefabsOfItsOwnGetsTheDefaultModPlayers() => Isolated.Run(typeof(ArcadePlayerTests), nameof(PlainModPlayers));

        /// <summary>The host's lobby, with its player.</summary>
        private static HostSession Lobby()
        {
            var session = new HostSession();
            session.Start();
            UnitySingleton<GameInstance>.Instance.Load(LoadScene.Arcade_Lobby);
            // Waits until loading the lobby scene has produced a lobby player controller.
            Assert.True(NetTest.Pump(() => Object.FindObjectOfType<ArcadeLobbyPlayerController>()), string.Join("\n", session.errors));
            return session;
        }

        /// <summary>The lobby launches the mode at the given index of the start's official modes.</summary>
        private static void Launch(HostSession session, int mode, string scene)
        {
            ArcadeLobbyInfoInstance lobby = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance();
            // The mode index is set while the lobby is in Lobby mode; the second call then
            // switches to Game, which launches that mode.
            lobby.ServerSetArcadeMode(ArcadeMode.Lobby, null, mode, 0);
            lobby.ServerSetArcadeMode(ArcadeMode.Game);
            Assert.True(NetTest.Pump(() => SceneManager.GetActiveScene().path == scene, 10000), string.Join("\n", session.errors));
        }

        private static void SandboxPlayer()
        {
            HostSession session = Lobby();
            // Index 0 of the official modes is the sandbox.
            Launch(session, 0, Program.SandboxSceneAddress + ".unity");
            ModdablePlayerController player = null;
            Assert.True(NetTest.Pump(() => (player = Object.FindObjectOfType<ModdablePlayerController>()) && player.GetPlayerCharacter() && player.GetPlayerBasedUI()), string.Join("\n", session.errors));
            Transform spawn = Object.FindObjectOfType<SandboxGamemode>().GetPlayerSpawnPoint(null).transform;
            // The player's center feet position must lie within 1 mm of the gamemode's spawn
            // point.
            Assert.True(Vector3.Distance(spawn.position, player.GetPlayerCharacter().GetCenterFeetPosition()) < 0.001f);

            // The sandbox menu: its props, the first category, its first prop.
            UIPlayerBasedSandBoxMenuCanvas canvas = null;
            // Assigning inside the lambda keeps the canvas, and Unity's object truthiness ends the
            // pump once it exists.
            Assert.True(NetTest.Pump(() => canvas = Object.FindObjectOfType<UIPlayerBasedSandBoxMenuCanvas>()));
            SandboxUI.Press(canvas, "SandboxMenu");
            SandboxUI.TextButtons(canvas)[0].GetComponent<Button>().onClick.Invoke();
            NetTest.PumpFrames(2);
            // The first text button opens the first category, which must list exactly two prop
            // icons.
            Assert.Equal(2, SandboxUI.IconButtons(canvas).Count);
            // The first icon is chosen twice before a prop is expected.
            SandboxUI.ChooseIcon(canvas, 0);
            SandboxUI.ChooseIcon(canvas, 0);
            // The prop counts as spawned only when it has a networkObject, not merely when a Box
            // object exists.
            Assert.True(NetTest.Pump(() => System.Array.Exists(Object.FindObjectsOfType<StaticObject>(), x => x.name.StartsWith("Box") && x.networkObject != null)), string.Join("\n", session.errors));

            // The pause menu's return to the lobby.
            Rewired.Player input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
            // UIPause is held across two pumped frames and then released, and the pause menu must
            // be showing afterwards.
            input.SetButtonStandIn("UIPause", true);
            NetTest.PumpFrames(2);
            input.SetButtonStandIn("UIPause", false);
            Assert.True(UnitySingleton<UIPauseMenuCanvas>.Instance.IsShowing());
            // The pause menu's button is found by its child name, ReturnToLobby.
            MenuPlayer.Press(UnitySingleton<UIPauseMenuCanvas>.Instance.transform.Find("ReturnToLobby").GetComponent<Button>());
            // The return is done once the lobby scene is active again and holds a lobby player
            // controller.
            Assert.True(NetTest.Pump(() => SceneManager.GetActiveScene().path == Program.ArcadeLobbyScene && Object.FindObjectOfType<ArcadeLobbyPlayerController>(), 10000), string.Join("\n", session.errors));
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
            HostSession.Stop();
        }

        private static void SplitScreenRace()
        {
            HostSession session = Lobby();
            // A second player picks up a pad, presses join and picks their player.
            Rewired.Player second = Rewired.ReInput.players.GetPlayer(1);
            // The second Rewired player (index 1) receives a new pad, marked last active, before
            // it presses join.
            Rewired.Joystick pad = Rewired.ReInput.controllers.ConnectJoystickStandIn("Pad", System.Guid.NewGuid());
            second.controllers.AddController(pad, true);
            second.controllers.SetLastActiveControllerStandIn(pad);
            NetTest.PumpFrames(2);
            second.SetButtonStandIn("UILocalPlayerJoin", true);
            NetTest.PumpFrames(2);
            second.SetButtonStandIn("UILocalPlayerJoin", false);
            UISavePlayerSelector selector = CabinetKit.Get<UISavePlayerSelector>(UnitySingleton<UISaveSystemCanvas>.Instance, "playerSelector");
            Assert.True(NetTest.Pump(() => selector.IsShowing()), "no player to pick");
            // Unlike the lobby test, the player is picked by pressing the second slot of the
            // selector's non-public playerSlots array directly.
            MenuPlayer.Press(CabinetKit.Get<UISavePlayerSlot[]>(selector, "playerSlots")[1].GetComponent<Button>());
            Assert.True(NetTest.Pump(() => Object.FindObjectsOfType<ArcadeLobbyPlayerController>().Length == 2), string.Join("\n", session.errors));
            // The course beyond the start's map, as the race's scene holds it.
            var course = new WobbleRunRig();
            // The scene loader has to be registered before Launch loads the race scene. It wakes
            // the race's own objects together with the rig's course, which includes the finish
            // used at the end.
            SceneManager.RegisterScene(Program.WobbleRunSceneAddress + ".unity", scene => SceneManager.WakeSceneObjects(Program.WobbleRun().Concat(course.Course()).ToArray()));
            // Index 1 of the official modes is WobbleRun.
            Launch(session, 1, Program.WobbleRunSceneAddress + ".unity");

            var racers = new List<ModWobblyLife.ModPlayerController>();
            Assert.True(NetTest.Pump(() =>
            {
                racers.Clear();
                ModWobblyLife.ModInstance.Instance.GetModPlayerControllers(racers);
                // Both racers must be WobbleRunPlayerControllers whose raw player controller
                // already has a character.
                return racers.Count == 2 && racers.TrueForAll(x => x is WobbleRunPlayerController && x.GetPlayerControllerRaw().GetPlayerCharacter());
            }, 10000), string.Join("\n", session.errors));
            // One racer belongs to the pad player, who is local and has local id 1.
            Assert.Contains(racers, x => x.GetPlayerControllerRaw().GetLocalPlayerid() == 1 && x.GetPlayerControllerRaw().IsLocal());
            // The first player pauses: the pause menu lists both, each with their own picture; and resumes.
            List<PlayerController> players = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
            MenuPlayer.Tap(UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController().GetPlayerControllerInputManager().GetRewiredPlayer(), "UIPause");
            // IpJoinSession.Portrait yields two distinct textures for the two players, and the
            // pause menu's entries show the same textures in the same order.
            Assert.Equal(2, players.Select(IpJoinSession.Portrait).Distinct().Count());
            Assert.Equal(players.Select(IpJoinSession.Portrait), UnitySingleton<UIPauseMenuCanvas>.Instance.GetComponentsInChildren<UIPauseMenuPlayerData>().Select(x => CabinetKit.Get<RawImage>(x, "playerIconImage").texture));
            MenuPlayer.Press(UnitySingleton<UIPauseMenuCanvas>.Instance.transform.Find("Resume").GetComponent<Button>());
            // After a clothes change the first player's portrait renders with them alone on the Visible layer; then each is back on its own.
            PlayerCharacter[] characters = players.Select(x => x.GetPlayerCharacter()).ToArray();
            // The local function reads each character's skinned mesh layer at the moment it is
            // called, not when it is defined.
            int[] Layers() => characters.Select(x => x.GetPlayerCharacterCustomize().GetSkinnedMeshRenderer().gameObject.layer).ToArray();
            Camera portrait = characters[0].GetPlayerRenderTextureCamera().GetComponent<Camera>();
            int[] rendered = null;
            // The pre-cull callback records the layers only while the portrait camera renders;
            // frames from other cameras keep the previous value.
            Camera.CameraCallback look = cam => rendered = cam == portrait ? Layers() : rendered;
            Camera.onPreCull += look;
            // Removing the hat is the clothing change after which the portrait is expected to
            // render.
            characters[0].GetPlayerCharacterCustomize().RemoveClothing(ClothingSelectionType.Hat);
            Assert.True(NetTest.Pump(() => rendered != null, 600), "the portrait never rendered");
            Camera.onPreCull -= look;
            // While the first player's portrait renders, that character's mesh is on Visible and
            // the second's is on Invisible.
            Assert.Equal(new[] { LayerMask.NameToLayer("Visible"), LayerMask.NameToLayer("Invisible") }, rendered);
            // After the render, each mesh is back on the layer of its own character object.
            Assert.Equal(characters.Select(x => x.gameObject.layer), Layers());

            // Both race from the intro to the finish, then the podium and the host's question of playing again.
            Assert.True(NetTest.Pump(() => racers.TrueForAll(x => ((WobbleRunPlayerController)x).GetControllerStopWatch().GetDuration() > 0), 15000), string.Join("\n", session.errors));
            racers.ForEach(x => WobbleRunRig.Enter(course.finish, x));
            // The race is over once the winning stage exists and the host's prompt shows two
            // buttons.
            Assert.True(NetTest.Pump(() => Object.FindObjectOfType<WobbleRunWinningStage>() && SessionKit.PromptButtons().Count == 2, 15000), string.Join("\n", session.errors));
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
            HostSession.Stop();
        }

        /// <summary>A mod file, in a folder of its own, whose scene holds the mod's network manager and a gamemode with no player prefabs; returns its path.</summary>
        internal static string PlainMod()
        {
            const string Scene = "Mods/Plain/Scenes/Plain.unity";
            // The GUID folder holds only this file, so the whole folder can be deleted afterwards.
            string mod = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "plain-" + System.Guid.NewGuid().ToString("N"), "Plain.wobblymod");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(mod));
            System.IO.File.WriteAllText(mod, "");
            // The file is written empty, and RegisterMod ties its path to the scene below.
            UMod.Mod.RegisterMod(mod, Scene);
            SceneManager.RegisterScene(Scene, scene =>
            {
                var manager = new GameObject("ModNetworkManager");
                // Both objects are built inactive, so their components and fields are in place
                // before WakeSceneObjects wakes them together, as a loaded scene would.
                manager.SetActive(false);
                // Gives the mod's network manager an empty networkPrefabs array.
                CabinetKit.Set(manager.AddComponent<ModWobblyLife.Network.ModNetworkManager>(), "networkPrefabs", new ModWobblyLife.Network.ModNetworkBehaviour[0]);
                var gamemode = new GameObject("Gamemode");
                gamemode.SetActive(false);
                // The gamemode gets no player prefabs, which is the case this test covers.
                gamemode.AddComponent<ModWobblyLife.ModGamemode>();
                SceneManager.WakeSceneObjects(manager, gamemode);
            });
            return mod;
        }

        private static void PlainModPlayers()
        {
            HostSession session = Lobby();
            string mod = PlainMod();
            // ServerTestAMod launches the mod from its path directly, without going through the
            // mod machine.
            UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance().ServerTestAMod(mod);
            var players = new List<ModWobblyLife.ModPlayerController>();
            Assert.True(NetTest.Pump(() =>
            {
                players.Clear();
                ModWobblyLife.ModInstance.Instance?.GetModPlayerControllers(players);
                return players.Count == 1;
            }, 10000), string.Join("\n", session.errors));
            // The single mod player belongs to the host's local player.
            Assert.True(players[0].GetPlayerControllerRaw().IsLocal());
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
            HostSession.Stop();
            System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(mod), true);
        }
    }
}
