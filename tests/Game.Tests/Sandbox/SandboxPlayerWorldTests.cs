/*
 * Drives the sandbox's Me, time-of-day and weather menus and checks their effect on the host's
 * movement, day-night cycle and weather system. The last test sends the same requests for a player
 * who does not own the target and checks that nothing changes. Starting values are read before
 * each change, so the tests hold whatever values the session begins with.
 */
using Game.Tests.Networking;
using UnityEngine;
using Xunit;

namespace Game.Tests.Sandbox
{
    [Collection("Networking")]
    public class SandboxPlayerWorldTests
    {
        [Fact]
        public void MeMenuTogglesNoClipAndStepsSpeedAndJumpUpAndDown()
        {
            using (SandboxRig rig = SandboxRig.Build())
            {
                ModdablePlayerController player = rig.HostPlayer;
                PlayerCharacterMovement movement = rig.SpawnCharacter(player).GetPlayerCharacterMovement();
                UIPlayerBasedSandBoxMenuCanvas canvas = rig.CanvasOf(player);
                // These are read before any change, so the steps below compare against the start
                // value rather than a fixed number.
                float speed = movement.GetSpeedMultiplier();
                float jump = movement.GetJumpMultiplier();

                SandboxUI.Press(canvas, "SandboxMenu");
                SandboxUI.Choose(canvas, "Me");
                SandboxUI.Choose(canvas, "Enable no-clip");
                Assert.True(movement.IsNoClipEnabled());
                // Choosing no-clip closes the menu; reopened, the entry offers the way back.
                SandboxUI.Press(canvas, "SandboxMenu");
                SandboxUI.Choose(canvas, "Me");
                Assert.Contains("Disable no-clip", SandboxUI.Entries(canvas));
                SandboxUI.Choose(canvas, "Disable no-clip");
                Assert.False(movement.IsNoClipEnabled());

                SandboxUI.Press(canvas, "SandboxMenu");
                SandboxUI.Choose(canvas, "Me");
                SandboxUI.Choose(canvas, "Speed +");
                // Each step moves the multiplier by 0.5: a start of 1 goes to 1.5 on Speed + and
                // back to 1 on Speed -.
                Assert.Equal(speed + 0.5f, movement.GetSpeedMultiplier());
                // Unlike no-clip, a speed or jump step leaves the Me page open, so the next entry
                // is chosen without reopening the menu.
                SandboxUI.Choose(canvas, "Speed -");
                Assert.Equal(speed, movement.GetSpeedMultiplier());
                SandboxUI.Choose(canvas, "Jump +");
                Assert.Equal(jump + 0.5f, movement.GetJumpMultiplier());
                SandboxUI.Choose(canvas, "Jump -");
                Assert.Equal(jump, movement.GetJumpMultiplier());
            }
        }

        [Fact]
        public void TimeOfDayAndWeatherChangeOnTheServer()
        {
            // The world's copy on a client cannot live in this one process (its weather system is
            // a process-wide singleton), so the change is seen on the server's systems, which
            // carry it to the clients.
            using (SandboxRig rig = SandboxRig.Build())
            {
                UIPlayerBasedSandBoxMenuCanvas canvas = rig.CanvasOf(rig.HostPlayer);

                SandboxUI.Press(canvas, "SandboxMenu");
                SandboxUI.Choose(canvas, "Time of day");
                SandboxUI.Choose(canvas, "Midnight");
                // The cycle keeps running while frames are pumped, so any value from 270 up to 271
                // counts as midnight.
                Assert.InRange(rig.dayNightCycle.GetTimeOfDay(), SandboxRig.TimeOfDayMidnight, SandboxRig.TimeOfDayMidnight + 1f);

                SandboxUI.Back(canvas);
                SandboxUI.Choose(canvas, "Weather");
                SandboxUI.Choose(canvas, "Rain");
                // Assert.Same requires the current weather to be the very object stored at the
                // rain index, not an equal copy.
                Assert.Same(rig.weatherSystem.GetWeatherDataByIndex(SandboxRig.RainIndex), rig.weatherSystem.GetCurrentWeatherData());
                // Clear brings the clear weather back.
                SandboxUI.Choose(canvas, "Clear");
                Assert.Same(rig.weatherSystem.GetWeatherDataByIndex(0), rig.weatherSystem.GetCurrentWeatherData());
            }
        }

        [Fact]
        public void EachIsRefusedForAPlayerWhoDoesNotOwnTheCharacterOrController()
        {
            // A second player is needed so that a request can come from a controller the host does
            // not own.
            using (SandboxRig rig = SandboxRig.Build(withClient: true))
            {
                ModdablePlayerController hostPlayer = rig.HostPlayer;
                PlayerCharacter hostCharacter = rig.SpawnCharacter(hostPlayer);
                PlayerCharacterMovement movement = hostCharacter.GetPlayerCharacterMovement();
                float speed = movement.GetSpeedMultiplier();
                float jump = movement.GetJumpMultiplier();
                float time = rig.dayNightCycle.GetTimeOfDay();
                WeatherData weather = rig.weatherSystem.GetCurrentWeatherData();

                // The client, with its own controller, names the host's character...
                ModdablePlayerController clientPlayer = rig.OnClient(rig.ClientPlayerOnHost);
                // Each OnClient call pumps until the client holds the copy with the same network
                // ID, and throws if the copy never arrives.
                PlayerCharacter characterOnClient = rig.OnClient(hostCharacter);
                SandboxManager clientManager = rig.OnClient(rig.Manager);
                // Each call goes through the client's copy of the manager, pairing the client's
                // own controller with the host's character.
                clientManager.ClientToggleNoClip(clientPlayer, characterOnClient);
                clientManager.ClientIncreasePlayerSpeed(clientPlayer, characterOnClient, 0.5f);
                clientManager.ClientIncreasePlayerJump(clientPlayer, characterOnClient, 0.5f);
                // The host's world menus, asked with the client's controller.
                ModdablePlayerController clientPlayerOnHost = rig.ClientPlayerOnHost;
                // These run on the host's own components but pass the client's controller.
                rig.dayNightCycle.GetComponent<DayNightCycleSandboxMenu>().ClientSetTimeOfDay(clientPlayerOnHost, SandboxRig.TimeOfDayMidnight);
                rig.dayNightCycle.GetComponent<WeatherSystemSandboxMenu>().ClientSetWeatherIndex(clientPlayerOnHost, SandboxRig.RainIndex);
                // Thirty frames give the requests time to arrive and be handled before the
                // unchanged values are checked.
                NetTest.PumpFrames(30);

                Assert.False(movement.IsNoClipEnabled());
                Assert.Equal(speed, movement.GetSpeedMultiplier());
                Assert.Equal(jump, movement.GetJumpMultiplier());
                // The one-unit range allows for the cycle running during the pumped frames while
                // still ruling out a jump to midnight.
                Assert.InRange(rig.dayNightCycle.GetTimeOfDay(), time, time + 1f);
                Assert.Same(weather, rig.weatherSystem.GetCurrentWeatherData());
            }
        }
    }
}
