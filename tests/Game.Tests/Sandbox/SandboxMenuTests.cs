/*
 * Walks the host player's sandbox canvas through its pages: opening it with the SandboxMenu
 * action, the entries of the main page and each sub-page, and the back button. It also checks that
 * gameplay input is off while the menu is open and on again once it closes.
 */
using Game.Tests.Networking;
using UnityEngine;
using Xunit;

namespace Game.Tests.Sandbox
{
    [Collection("Networking")]
    public class SandboxMenuTests
    {
        [Fact]
        public void SandboxButtonOpensTheMainMenuWhoseEntriesOpenTheirMenusAndBackReturnsThenCloses()
        {
            // Disposing the rig disconnects and resets the session even when an assertion throws.
            using (SandboxRig rig = SandboxRig.Build())
            {
                ModdablePlayerController player = rig.HostPlayer;
                PlayerCharacter character = rig.SpawnCharacter(player);
                // Assert.True on a Unity object uses its bool conversion, which is false when the
                // object is missing or destroyed; the message carries the errors the session
                // captured.
                Assert.True(character, "no character: " + string.Join(" | ", NetTest.Errors));
                Assert.True(character.GetPlayerCharacterMovement(), "no movement");
                Assert.True(player.GetPlayerCharacter(), "controller has no character");
                UIPlayerBasedSandBoxMenuCanvas canvas = rig.CanvasOf(player);
                Assert.NotNull(canvas);
                PlayerControllerInputManager input = player.GetPlayerControllerInputManager();
                Assert.True(input.IsGameplayInputEnabled());

                SandboxUI.Press(canvas, "SandboxMenu");
                Assert.Equal("Sandbox", SandboxUI.Title(canvas));
                // A prop group with no categories gets no entry.
                Assert.Equal(new[] { "Props", "Time of day", "Weather", "Me", "Clear all" }, SandboxUI.Entries(canvas));
                Assert.False(input.IsGameplayInputEnabled());

                SandboxUI.Choose(canvas, "Me");
                Assert.Equal("Me", SandboxUI.Title(canvas));
                Assert.Equal(new[] { "Enable no-clip", "Speed +", "Speed -", "Jump +", "Jump -" }, SandboxUI.Entries(canvas));

                SandboxUI.Back(canvas);
                Assert.Equal("Sandbox", SandboxUI.Title(canvas));
                SandboxUI.Choose(canvas, "Props");
                // The Props page's choices are icon buttons, so they are counted here instead of
                // read as text entries.
                Assert.Equal(2, SandboxUI.IconButtons(canvas).Count);
                SandboxUI.Back(canvas);
                SandboxUI.Choose(canvas, "Time of day");
                Assert.Equal(new[] { "Noon", "Midnight" }, SandboxUI.Entries(canvas));
                SandboxUI.Back(canvas);
                SandboxUI.Choose(canvas, "Weather");
                Assert.Equal(new[] { "Clear", "Rain" }, SandboxUI.Entries(canvas));
                SandboxUI.Back(canvas);

                // Back from the main page closes the menu and gives gameplay input back.
                SandboxUI.Back(canvas);
                // Once closed, the title shows the closed-state text and no text buttons are
                // showing.
                Assert.Equal("Open sandbox", SandboxUI.Title(canvas));
                Assert.Empty(SandboxUI.Entries(canvas));
                Assert.True(input.IsGameplayInputEnabled());
            }
        }
    }
}
