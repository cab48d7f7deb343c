/*
 * Drives the options and controls menus through their buttons, then checks in a separate start
 * that the choice was kept. Each test runs two isolated starts in order over one data folder. The
 * first start boots, waits past the save interval, then changes and applies a setting. The second
 * start boots, reads the setting back and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Game.Tests.Cabinets;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Start
{
    /// <summary>
    /// The start's options and controls menus, used as a player uses them, and what they keep found again by a new
    /// start of the game (a load context of its own) on the same data folder.
    /// </summary>
    public class OptionsTests
    {
        /// <summary>
        /// Named by process id rather than a Guid, so both isolated starts of a test, which run in
        /// the same process, build the same path.
        /// </summary>
        private static string Data => Path.Combine(Path.GetTempPath(), "options-test-" + Environment.ProcessId);

        [Fact]
        public void AnOptionAppliedOnItsPageIsFoundAgainByTheNextStart()
        {
            // The order matters: the second start reads what the first one left in the folder.
            Isolated.Run(typeof(OptionsTests), nameof(TurnTheDroneCameraOff));
            Isolated.Run(typeof(OptionsTests), nameof(TheDroneCameraIsOff));
        }

        private static void TurnTheDroneCameraOff()
        {
            List<string> errors = MenuPlayer.Boot(Data);
            // The game saves at most every 10 s.
            EngineLoop.Run(10 * 60);
            UIOptionsMenuSettingSelection drone = DroneCameraRow();
            // Option 1 is on. The right arrow wraps from the last of the two options to 0 (off),
            // which the next start checks for.
            Assert.Equal(1, drone.GetCurrentOption());
            Assert.Equal("Drone camera", CabinetKit.Get<TMPro.TMP_Text>(drone, "titleText").text);
            MenuPlayer.Press(CabinetKit.Get<Button>(drone, "rightArrowButton"));
            // Apply both keeps the choice and closes the options canvas.
            MenuPlayer.Press(UnitySingleton<UIOptionsCanvas>.Instance.transform.Find("Apply").GetComponent<Button>());
            Assert.False(UnitySingleton<UIOptionsCanvas>.Instance.IsShowing());
            Assert.Empty(errors);
        }

        private static void TheDroneCameraIsOff()
        {
            List<string> errors = MenuPlayer.Boot(Data);
            Assert.Equal(0, DroneCameraRow().GetCurrentOption());
            // The saved options data must agree with the row, not only the menu.
            Assert.False(SaveGameManager.Instance.GetOptionsData().bShowDroneCam);
            Assert.Empty(errors);
            Directory.Delete(Data, true);
        }

        /// <summary>The main menu's options, showing the game page first, and its first row (the drone camera: off, on).</summary>
        private static UIOptionsMenuSettingSelection DroneCameraRow()
        {
            MenuPlayer.Press("MainMenu-Canvas/MainMenu/Content/Options");
            return UnitySingleton<UIOptionsCanvas>.Instance.transform.Find("UIOptionsGamePage/Layout").GetComponentInChildren<UIOptionsMenuSettingSelection>();
        }

        [Fact]
        public void ABindingRemappedInTheControlsMenuIsFoundOnItsActionByTheNextStart()
        {
            Isolated.Run(typeof(OptionsTests), nameof(RemapJumpToJ));
            Isolated.Run(typeof(OptionsTests), nameof(JumpIsOnJ));
        }

        private static void RemapJumpToJ()
        {
            List<string> errors = MenuPlayer.Boot(Data);
            PlayerController controller = MenuPlayer.PlaySolo(errors);
            EngineLoop.Run(10 * 60);
            // Jump is read from the Rewired player this controller uses, the same one the controls
            // menu rebinds.
            Player player = controller.GetPlayerControllerInputManager().GetRewiredPlayer();
            Assert.Equal(KeyCode.Space, JumpKey(player));

            // Pause, the controls menu, Jump's button, then J on the keyboard, and apply.
            MenuPlayer.Tap(player, "UIPause");
            MenuPlayer.Press(UnitySingleton<UIPauseMenuCanvas>.Instance.transform.Find("Controls").GetComponent<Button>());
            UIRemapElement remap = UnitySingleton<UIControlsCanvas>.Instance.GetComponentInChildren<UIRemapElement>();
            // Buttons are matched by the name of their private action, so the order of the rows
            // does not matter.
            UIRemapButton jump = Array.Find(remap.GetComponentsInChildren<UIRemapButton>(), b => CabinetKit.Get<InputAction>(b, "action").name == "Jump");
            MenuPlayer.Press(jump.GetButton());
            InputMapper.PressKeyStandIn(KeyCode.J);
            // The binding changes as soon as J is pressed, before Apply.
            Assert.Equal(KeyCode.J, JumpKey(player));
            MenuPlayer.Press(CabinetKit.Get<Button>(remap, "applyButton"));
            Assert.True(UnitySingleton<UIPauseMenuCanvas>.Instance.IsShowing());
            Assert.Empty(errors);
        }

        private static void JumpIsOnJ()
        {
            List<string> errors = MenuPlayer.Boot(Data);
            // Only the menu is booted here, so the binding is read directly from Rewired's player
            // 0.
            Assert.Equal(KeyCode.J, JumpKey(ReInput.players.GetPlayer(0)));
            Assert.Empty(errors);
            Directory.Delete(Data, true);
        }

        private static KeyCode JumpKey(Player player)
        {
            // Returns the keyCode of the first keyboard element map bound to Jump's action id.
            return player.controllers.maps.GetFirstElementMapWithAction(ReInput.controllers.Keyboard, ReInput.mapping.GetActionId("Jump"), true).keyCode;
        }
    }
}
