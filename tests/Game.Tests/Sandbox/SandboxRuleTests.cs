/*
 * Each test builds a fresh SandboxRig in a using block, so it is disposed when the test ends. The
 * test then drives the host player's sandbox canvas through SandboxUI presses and choices, or
 * calls the sandbox components directly. It asserts on the page title, the entries, a prop's
 * placement or the world's time and weather. The Networking collection keeps these tests from
 * running in parallel with other classes in that collection.
 */
using Game.Tests.Networking;
using UnityEngine;
using Xunit;

namespace Game.Tests.Sandbox
{
    /// <summary>The rules the sandbox's jobs rest on, one branch each.</summary>
    [Collection("Networking")]
    public class SandboxRuleTests
    {
        [Fact]
        public void WorldWithoutTheSandboxMenusGetsNoTimeOfDayOrWeatherEntry()
        {
            using (SandboxRig rig = SandboxRig.Build(withWorldMenus: false))
            {
                UIPlayerBasedSandBoxMenuCanvas canvas = rig.CanvasOf(rig.HostPlayer);
                SandboxUI.Press(canvas, "SandboxMenu");
                // Built without the world menus, the root page keeps only these three entries.
                // Assert.Equal compares the arrays element by element, so their order counts too.
                Assert.Equal(new[] { "Props", "Me", "Clear all" }, SandboxUI.Entries(canvas));
            }
        }

        [Fact]
        public void CancelGoesBackOnePage()
        {
            using (SandboxRig rig = SandboxRig.Build())
            {
                UIPlayerBasedSandBoxMenuCanvas canvas = rig.CanvasOf(rig.HostPlayer);
                SandboxUI.Press(canvas, "SandboxMenu");
                SandboxUI.Choose(canvas, "Me");
                // The path is root, then Me; one cancel returns to the root, whose title is
                // "Sandbox".
                SandboxUI.Press(canvas, "UICancel");
                Assert.Equal("Sandbox", SandboxUI.Title(canvas));
            }
        }

        [Fact]
        public void SandboxButtonClosesTheMenuFromAnyPage()
        {
            using (SandboxRig rig = SandboxRig.Build())
            {
                ModdablePlayerController player = rig.HostPlayer;
                UIPlayerBasedSandBoxMenuCanvas canvas = rig.CanvasOf(player);
                SandboxUI.Press(canvas, "SandboxMenu");
                SandboxUI.Choose(canvas, "Weather");
                // Pressed again from a subpage, the sandbox button closes the menu instead of
                // going back. The canvas falls to its closed title, and gameplay input is back on.
                SandboxUI.Press(canvas, "SandboxMenu");
                Assert.Equal("Open sandbox", SandboxUI.Title(canvas));
                Assert.True(player.GetPlayerControllerInputManager().IsGameplayInputEnabled());
            }
        }

        [Fact]
        public void MeMenuIsEmptyWithoutACharacter()
        {
            using (SandboxRig rig = SandboxRig.Build())
            {
                // The character is destroyed before the canvas is opened. The Me page still opens
                // under its own title but lists nothing.
                UnitySingleton<GameInstance>.Instance.GetGamemode().DestroyPlayerCharacter(rig.HostPlayer);
                UIPlayerBasedSandBoxMenuCanvas canvas = rig.CanvasOf(rig.HostPlayer);
                SandboxUI.Press(canvas, "SandboxMenu");
                SandboxUI.Choose(canvas, "Me");
                Assert.Equal("Me", SandboxUI.Title(canvas));
                Assert.Empty(SandboxUI.Entries(canvas));
            }
        }

        [Fact]
        public void PropWithoutAPrefabKeyGetsNoIcon()
        {
            using (SandboxRig rig = SandboxRig.Build())
            {
                UIPlayerBasedSandBoxMenuCanvas canvas = rig.CanvasOf(rig.HostPlayer);
                SandboxUI.Press(canvas, "SandboxMenu");
                SandboxUI.Choose(canvas, "Props");
                // Index 0 picks the first category of the Props page.
                SandboxUI.ChooseIcon(canvas, 0);
                // The category holds the crate, the big crate and one with no prefab key.
                Assert.Equal(2, SandboxUI.IconButtons(canvas).Count);
            }
        }

        [Fact]
        public void BiggerPropIsPlacedAsFarAheadAndUpAsItIsDeepAndTall()
        {
            using (SandboxRig rig = SandboxRig.Build())
            {
                ModdablePlayerController player = rig.HostPlayer;
                rig.SpawnCharacter(player);
                rig.Manager.ClientSpawnProp(player, rig.bigProp);
                // The spawn goes through the network, so frames are pumped until a StaticObject
                // whose name starts with "BigCrate" exists.
                Game.Tests.Networking.NetTest.Pump(() => System.Array.Exists(Object.FindObjectsOfType<StaticObject>(), x => x.name.StartsWith("BigCrate")));

                HawkNetworking.HawkNetworkBehaviour big = System.Array.Find(Object.FindObjectsOfType<StaticObject>(), x => x.name.StartsWith("BigCrate"));
                Transform playerTransform = player.GetPlayerTransform();
                // Expected spot: player position + forward × 10 + up × 3. A player at the origin
                // facing +z gives (0, 3, 10).
                Assert.Equal(playerTransform.position + playerTransform.forward * 10f + Vector3.up * 3f, big.transform.position);
            }
        }

        [Fact]
        public void SandboxOffRemovesTheCanvasAndRefusesWorldChanges()
        {
            using (SandboxRig rig = SandboxRig.Build())
            {
                ModdablePlayerController player = rig.HostPlayer;
                float time = rig.dayNightCycle.GetTimeOfDay();
                WeatherData weather = rig.weatherSystem.GetCurrentWeatherData();

                player.GetModPlayerController().ServerSetSandboxUIEnabled(false);
                // Two frames let the server's change reach the player before the canvas is
                // checked.
                NetTest.PumpFrames(2);
                Assert.Null(rig.CanvasOf(player));

                rig.dayNightCycle.GetComponent<DayNightCycleSandboxMenu>().ClientSetTimeOfDay(player, SandboxRig.TimeOfDayMidnight);
                rig.dayNightCycle.GetComponent<WeatherSystemSandboxMenu>().ClientSetWeatherIndex(player, SandboxRig.RainIndex);
                // Time may advance by up to 1 through the normal cycle but must not jump to
                // midnight. The weather must remain the very same data object.
                Assert.InRange(rig.dayNightCycle.GetTimeOfDay(), time, time + 1f);
                Assert.Same(weather, rig.weatherSystem.GetCurrentWeatherData());
            }
        }
    }
}
