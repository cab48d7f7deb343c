/*
 * Checks that hints for two different actions, offered by two objects near the player, are both
 * shown, each with a glyph sprite of its own.
 */
using System.Collections.Generic;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using Game.Tests.Sandbox;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Island
{
    [Collection("Networking")]
    public class InputHintTests
    {
        [Fact]
        public void HintsOnDifferentButtonsAreBothShown()
        {
            using (SandboxRig rig = SandboxRig.Build())
            {
                // The player's keyboard and mouse as the start's input data binds them: E enters, the right button grabs.
                PlayerController player = rig.HostPlayer;

                // A car and a box next to the player each offer their action.
                PlayerControllerInputHint hints = player.GetPlayerControllerInputHint();
                // The hint sources are bare GameObjects, and only the action name and text differ
                // between the two.
                hints.AddHint(new GameObject("Car"), "ActionEnterExitInteract", "Enter car", null);
                hints.AddHint(new GameObject("Box"), "RightArmGrab", "Pick up", null);
                // Twenty frames give the UI slots time to take up the hints.
                NetTest.PumpFrames(20);

                var shown = new List<string>();
                var glyphs = new HashSet<Sprite>();
                // Passing true includes inactive slots, so IsShowing alone decides which slots
                // count.
                foreach (UIPlayerBasedGameplayInputHint slot in player.GetPlayerBasedUI().GetComponentsInChildren<UIPlayerBasedGameplayInputHint>(true))
                {
                    if (slot.IsShowing())
                    {
                        shown.Add(CabinetKit.Get<TextMeshProUGUI>(slot, "hintText").text);
                        glyphs.Add(CabinetKit.Get<Image>(slot, "glyphImage").sprite);
                    }
                }
                // Sorting makes the check independent of the slots' order in the hierarchy.
                shown.Sort();
                Assert.Equal(new[] { "Enter car", "Pick up" }, shown);
                // Two entries in the set mean the hints use different sprites; a shared glyph
                // would give a count of 1.
                Assert.Equal(2, glyphs.Count);
                Assert.True(hints.ContainsAction("RightArmGrab"));
                Assert.False(hints.ContainsAction("Jump"));
            }
        }
    }
}
