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
        [Fact]
        public void TwoPlayersReadyOnTheLobbysPlatesLaunchTheModePickedAtItsMachine() => Isolated.Run(typeof(ArcadeLobbyTests), nameof(SandboxFromTheLobby));

        private static void SandboxFromTheLobby()
        {
            string data = Path.Combine(Path.GetTempPath(), "arcade-flow-" + Guid.NewGuid().ToString("N"));
            List<string> errors = MenuPlayer.Boot(data);
            MenuPlayer.Press("MainMenu-Canvas/MainMenu/Content/Arcade");
            MenuPlayer.Press("Arcade-Canvas/Host");
            MenuPlayer.PickWorldAndPlayer();
            MenuPlayer.DeclineTutorial();

            ArcadeLobbyPlayerController controller = null;
            Assert.True(NetTest.Pump(() => (controller = UnityEngine.Object.FindObjectOfType<ArcadeLobbyPlayerController>()) && controller.GetPlayerCharacter() && controller.GetPlayerBasedUI(), 10000), "no player in the lobby: " + string.Join(" | ", errors));
            Assert.Equal(Program.ArcadeLobbyScene, SceneManager.GetActiveScene().path);

            // A second player picks up a pad, joins and picks a player of the world.
            Rewired.Player second = Rewired.ReInput.players.GetPlayer(1);
            Rewired.Joystick pad = Rewired.ReInput.controllers.ConnectJoystickStandIn("Pad", Guid.NewGuid());
            second.controllers.AddController(pad, true);
            second.controllers.SetLastActiveControllerStandIn(pad);
            second.SetButtonStandIn("UILocalPlayerJoin", true);
            EngineLoop.Run(2);
            second.SetButtonStandIn("UILocalPlayerJoin", false);
            UISavePlayerSelector selector = UnityEngine.Object.FindObjectOfType<UISavePlayerSelector>();
            Assert.True(EngineLoop.RunUntil(() => selector.IsShowing(), 60), "no player to pick: " + string.Join(" | ", errors));
            MenuPlayer.Press(CabinetKit.Get<UISavePlayerSlot[]>(selector, "playerSlots")[1].GetComponent<Button>());
            ArcadeLobbyPlayerController other = null;
            Assert.True(NetTest.Pump(() => (other = UnityEngine.Object.FindObjectsOfType<ArcadeLobbyPlayerController>().FirstOrDefault(x => x != controller)) && other.GetPlayerCharacter(), 10000), "no second player: " + string.Join(" | ", errors));

            // The first player walks up to the sandbox's machine and accepts its mode.
            OfficalModeArcadeMachine machine = UnityEngine.Object.FindObjectsOfType<OfficalModeArcadeMachine>().Single(x => x.name == "SandboxMachine");
            ActionEnterExitInteract seat = machine.GetComponent<ActionEnterExitInteract>();
            Assert.True(EngineLoop.RunUntil(() => seat.IsAvaliableToEnter(controller), 120));
            seat.RequestEnter(controller);
            UIPlayerBasedOfficalModeArcadeMachineCanvas canvas = null;
            Assert.True(EngineLoop.RunUntil(() => (canvas = UnityEngine.Object.FindObjectOfType<UIPlayerBasedOfficalModeArcadeMachineCanvas>()) && canvas.IsShowing(), 120), "the machine showed no mode");
            MenuPlayer.Press(CabinetKit.Get<Button>(canvas, "acceptButton"));
            Assert.True(EngineLoop.RunUntil(() => ArcadeInstance.Instance.GetLobbyInstance().IsValidOfficalMode(), 60));

            // Each player stands on a ready plate; the countdown launches the mode.
            PlayerStandButton[] plates = CabinetKit.Get<PlayerStandButton[]>(UnityEngine.Object.FindObjectOfType<LobbyReadySystem>(), "standButtons");
            Assert.Equal(4, plates.Length);
            plates[0].GetComponentInChildren<WobblyPlayerCharacterTrigger>().gameObject.SendMessage("OnTriggerEnter", controller.GetPlayerCharacter().GetPlayerBody().GetComponent<Collider>());
            EngineLoop.Run(300);
            Assert.Equal(Program.ArcadeLobbyScene, SceneManager.GetActiveScene().path);
            plates[1].GetComponentInChildren<WobblyPlayerCharacterTrigger>().gameObject.SendMessage("OnTriggerEnter", other.GetPlayerCharacter().GetPlayerBody().GetComponent<Collider>());

            Assert.True(NetTest.Pump(() => SceneManager.GetActiveScene().path == Program.SandboxSceneAddress + ".unity" && UnityEngine.Object.FindObjectOfType<ModdablePlayerController>() && UnityEngine.Object.FindObjectOfType<SandboxManager>(), 15000), "the sandbox did not start: " + string.Join(" | ", errors));
            Assert.Equal(ArcadeMode.Game, ArcadeInstance.Instance.GetLobbyInstance().GetArcadeMode());
            Assert.True(errors.Count == 0, string.Join("\n", errors));

            Directory.Delete(data, true);
        }
    }
}
