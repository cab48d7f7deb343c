/*
 * Drives the arcade lobby end to end through its menus and input, as a player would. Each fact
 * runs its private body in Isolated.Run, and each body boots the game on a fresh temporary data
 * folder from MenuPlayer.Boot, which returns the list of engine errors the body checks at the end.
 * HostLobby is the shared first step: it hosts from the main menu and waits for a lobby player
 * that has its character and UI. One body joins a second pad player, picks the sandbox at its
 * machine and puts both players on ready plates. The other registers a subscribed workshop item
 * pointing at PlainMod's folder, picks that mod at the mod machine and launches it with one
 * player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using Game.Tests.Start;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Arcade
{
    public class ArcadeLobbyTests
    {
        /// <summary>
        /// The fact only passes the body's type and its name (through nameof) to Isolated.Run, so
        /// the body is looked up by name.
        /// </summary>
        [Fact]
        public void TwoPlayersReadyOnTheLobbysPlatesLaunchTheModePickedAtItsMachine() => Isolated.Run(typeof(ArcadeLobbyTests), nameof(SandboxFromTheLobby));

        [Fact]
        public void APlayerAtTheModMachinePicksASubscribedModWhoseGamemodeTheLobbyLaunches() => Isolated.Run(typeof(ArcadeLobbyTests), nameof(ModFromTheMachine));

        /// <summary>Boots the game and hosts the arcade from the main menu; returns the lobby's player.</summary>
        private static ArcadeLobbyPlayerController HostLobby(List<string> errors)
        {
            // Each press depends on the screen the previous one opened: Arcade, then Host, then
            // the world and player pick, then declining the tutorial.
            MenuPlayer.Press("MainMenu-Canvas/MainMenu/Content/Arcade");
            MenuPlayer.Press("Arcade-Canvas/Host");
            MenuPlayer.PickWorldAndPlayer();
            MenuPlayer.DeclineTutorial();

            ArcadeLobbyPlayerController controller = null;
            // The lambda assigns controller as a side effect, so the found player is available
            // after the pump. Unity's object truthiness makes a missing character or UI count as
            // not ready, and the failure message joins the logged errors with " | ".
            Assert.True(NetTest.Pump(() => (controller = UnityEngine.Object.FindObjectOfType<ArcadeLobbyPlayerController>()) && controller.GetPlayerCharacter() && controller.GetPlayerBasedUI(), 10000), "no player in the lobby: " + string.Join(" | ", errors));
            // Checks that the host actually reached the lobby scene, not only that a lobby
            // controller exists somewhere.
            Assert.Equal(Program.ArcadeLobbyScene, SceneManager.GetActiveScene().path);
            return controller;
        }

        /// <summary>The player stands on a ready plate of the start's lobby.</summary>
        public static void StandOnPlate(int plate, PlayerController player)
        {
            // standButtons is a non-public field, so it is read by reflection through
            // CabinetKit.Get. The plate argument indexes this array; the sandbox body asserts it
            // holds four, so 0 to 3 are valid there.
            PlayerStandButton[] plates = CabinetKit.Get<PlayerStandButton[]>(UnityEngine.Object.FindObjectOfType<LobbyReadySystem>(), "standButtons");
            // Rather than moving the body physically, the plate's trigger receives OnTriggerEnter
            // with the player body's collider, as if the body had walked onto it.
            plates[plate].GetComponentInChildren<WobblyPlayerCharacterTrigger>().gameObject.SendMessage("OnTriggerEnter", player.GetPlayerCharacter().GetPlayerBody().GetComponent<Collider>());
        }

        private static void SandboxFromTheLobby()
        {
            // The GUID in "N" format (32 hex digits, no hyphens) gives each run its own save
            // folder. The delete at the end is reached only when every assertion passes.
            string data = Path.Combine(Path.GetTempPath(), "arcade-flow-" + Guid.NewGuid().ToString("N"));
            List<string> errors = MenuPlayer.Boot(data);
            ArcadeLobbyPlayerController controller = HostLobby(errors);

            // A second player picks up a pad, joins and picks a player of the world with it: from the first down to the second.
            Rewired.Player second = Rewired.ReInput.players.GetPlayer(1);
            // Player index 1 is the second Rewired player. The new pad is assigned to it and
            // marked last active, so the join press is attributed to that pad.
            Rewired.Joystick pad = Rewired.ReInput.controllers.ConnectJoystickStandIn("Pad", Guid.NewGuid());
            second.controllers.AddController(pad, true);
            second.controllers.SetLastActiveControllerStandIn(pad);
            // The join button is held for two frames and then released, giving a single tap.
            second.SetButtonStandIn("UILocalPlayerJoin", true);
            EngineLoop.Run(2);
            second.SetButtonStandIn("UILocalPlayerJoin", false);
            UISavePlayerSelector selector = UnityEngine.Object.FindObjectOfType<UISavePlayerSelector>();
            Assert.True(EngineLoop.RunUntil(() => selector.IsShowing(), 60), "no player to pick: " + string.Join(" | ", errors));
            ConstantEventSystem shared = UnitySingleton<ConstantEventSystem>.Instance;
            // Both players share the one ConstantEventSystem. Selection starts on Player0, and
            // pushing UIVertical by -1 moves it down to Player1.
            Assert.Equal("Player0", shared.GetSelected().name);
            MenuPlayer.Push(second, "UIVertical", -1f);
            Assert.Equal("Player1", shared.GetSelected().name);
            MenuPlayer.Submit(second, shared);
            ArcadeLobbyPlayerController other = null;
            // The second player is whichever lobby controller is not the host's.
            Assert.True(NetTest.Pump(() => (other = UnityEngine.Object.FindObjectsOfType<ArcadeLobbyPlayerController>().FirstOrDefault(x => x != controller)) && other.GetPlayerCharacter(), 10000), "no second player: " + string.Join(" | ", errors));

            // The first player walks up to the sandbox's machine and accepts its mode.
            OfficalModeArcadeMachine machine = UnityEngine.Object.FindObjectsOfType<OfficalModeArcadeMachine>().Single(x => x.name == "SandboxMachine");
            ActionEnterExitInteract seat = machine.GetComponent<ActionEnterExitInteract>();
            // Waits until the seat accepts this controller before the enter is requested.
            Assert.True(EngineLoop.RunUntil(() => seat.IsAvaliableToEnter(controller), 120));
            seat.RequestEnter(controller);
            UIPlayerBasedOfficalModeArcadeMachineCanvas canvas = null;
            Assert.True(EngineLoop.RunUntil(() => (canvas = UnityEngine.Object.FindObjectOfType<UIPlayerBasedOfficalModeArcadeMachineCanvas>()) && canvas.IsShowing(), 120), "the machine showed no mode");
            // acceptButton is private, so it is fetched by reflection. Pressing it should make the
            // lobby's official mode valid.
            MenuPlayer.Press(CabinetKit.Get<Button>(canvas, "acceptButton"));
            Assert.True(EngineLoop.RunUntil(() => ArcadeInstance.Instance.GetLobbyInstance().IsValidOfficalMode(), 60));

            // Each player stands on a ready plate; the countdown launches the mode.
            Assert.Equal(4, CabinetKit.Get<PlayerStandButton[]>(UnityEngine.Object.FindObjectOfType<LobbyReadySystem>(), "standButtons").Length);
            // With only one of the two players ready, the lobby scene must still be active 300
            // frames later, so the launch waits for the second player.
            StandOnPlate(0, controller);
            EngineLoop.Run(300);
            Assert.Equal(Program.ArcadeLobbyScene, SceneManager.GetActiveScene().path);
            StandOnPlate(1, other);

            // SandboxSceneAddress has no extension, so ".unity" is appended before comparing with
            // the active scene's path.
            Assert.True(NetTest.Pump(() => SceneManager.GetActiveScene().path == Program.SandboxSceneAddress + ".unity" && UnityEngine.Object.FindObjectOfType<ModdablePlayerController>() && UnityEngine.Object.FindObjectOfType<SandboxManager>(), 15000), "the sandbox did not start: " + string.Join(" | ", errors));
            Assert.Equal(ArcadeMode.Game, ArcadeInstance.Instance.GetLobbyInstance().GetArcadeMode());
            Assert.True(errors.Count == 0, string.Join("\n", errors));

            Directory.Delete(data, true);
        }

        private static void ModFromTheMachine()
        {
            string data = Path.Combine(Path.GetTempPath(), "arcade-mod-" + Guid.NewGuid().ToString("N"));
            List<string> errors = MenuPlayer.Boot(data);
            ArcadeLobbyPlayerController controller = HostLobby(errors);

            // A mod the player is subscribed to on the workshop, installed in its folder.
            string mod = ArcadePlayerTests.PlainMod();
            // Directory is set to the mod file's own folder, so the workshop item points at the
            // mod PlainMod wrote.
            var item = new Steamworks.Ugc.Item(42) { Title = "Plain", Directory = Path.GetDirectoryName(mod) };
            Steamworks.Ugc.Item.Register(item);
            // Wait blocks until the subscription task completes, so the mod is subscribed before
            // the machine lists its mods.
            item.Subscribe().Wait();

            // The player sits at the mod machine, picks the mod from its canvas's list and accepts the safety tip.
            ActionEnterExitInteract seat = UnityEngine.Object.FindObjectOfType<ModMachine>().GetComponent<ActionEnterExitInteract>();
            Assert.True(EngineLoop.RunUntil(() => seat.IsAvaliableToEnter(controller), 120));
            seat.RequestEnter(controller);
            UIPlayerBasedModMachineOption option = null;
            // Waits for a listed option whose parent select canvas is showing, so the list has
            // actually been displayed.
            Assert.True(EngineLoop.RunUntil(() => (option = UnityEngine.Object.FindObjectOfType<UIPlayerBasedModMachineOption>()) && option.GetComponentInParent<UIPlayerBasedModMachineSelectModCanvas>().IsShowing(), 120), "the machine listed no mod: " + string.Join(" | ", errors));
            Assert.Equal("Plain", CabinetKit.Get<TMPro.TextMeshProUGUI>(option, "titleText").text);
            MenuPlayer.Press(option.GetButton());
            UIGenericPrompt prompt = CabinetKit.Get<UIGenericPrompt>(UIPromptsCanvas.Instance, "genericPrompt");
            Assert.True(EngineLoop.RunUntil(() => prompt.IsShowing(), 60), "no safety tip");
            // The prompt's first button accepts the safety tip.
            MenuPlayer.Press(CabinetKit.Get<List<GameObject>>(prompt, "buttons")[0].GetComponent<Button>());

            // The lobby downloads and loads the mod; the player, ready on a plate, launches its gamemode, which spawns their mod player.
            Assert.True(NetTest.Pump(() => ArcadeInstance.Instance.GetLobbyInstance().IsValidModIdForOnline() && !seat.GetSeat(0).GetOccupier(), 5000), "no mod picked: " + string.Join(" | ", errors));
            StandOnPlate(0, controller);
            var players = new List<ModWobblyLife.ModPlayerController>();
            Assert.True(NetTest.Pump(() =>
            {
                // GetModPlayerControllers fills the given list, so it is cleared on each poll. The
                // ?. covers the polls made before the mod's instance exists.
                players.Clear();
                ModWobblyLife.ModInstance.Instance?.GetModPlayerControllers(players);
                return players.Count == 1;
            }, 15000), "the mod did not start: " + string.Join(" | ", errors));
            // This is the scene path PlainMod registers for the mod.
            Assert.Equal("Mods/Plain/Scenes/Plain.unity", SceneManager.GetActiveScene().path);
            Assert.True(errors.Count == 0, string.Join("\n", errors));

            Directory.Delete(data, true);
            // The mod's own folder lies outside the data folder, so it is deleted separately.
            Directory.Delete(Path.GetDirectoryName(mod), true);
        }
    }
}
