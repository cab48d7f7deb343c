/*
 * Runs a Wobble Run race with the host's player and one remote peer, each test on a fresh rig
 * whose Dispose stops the peer and shuts down the host. Time is read from the host's timestep in
 * milliseconds, and NetTest.Pump steps the engine until a condition holds or its timeout ends.
 * Triggers are fired by WobbleRunRig.Enter sending OnTriggerEnter straight to the trigger object,
 * and private fields are read or set by name through CabinetKit. Every test ends by checking that
 * the race's own code logged no error.
 */
using System.Collections.Generic;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests.WobbleRun
{
    /// <summary>
    /// The race as the host runs it, with the host's player and a remote player: intro,
    /// countdown, game, the finish timer, the podium, then the question of playing again.
    /// </summary>
    public class WobbleRunRaceTests
    {
        /// <summary>
        /// Both players' watches are started from one host decision, so comparing this private
        /// field across players shows they share one start.
        /// </summary>
        private static ulong StartOf(WobbleRunPlayerController controller)
        {
            return CabinetKit.Get<ulong>(controller.GetControllerStopWatch(), "startTimestep");
        }

        [Fact]
        public void IntroThenFourSecondCountdownThenGameWithInputsOnAndOneStart()
        {
            using (WobbleRunRig rig = WobbleRunRig.Build())
            {
                // Stays 0 until the first countdown tick; only the timestep of that first tick is
                // kept, so later ticks do not move the reference.
                ulong countdownSeen = 0;
                rig.HostPlayer.GetControllerCountdown().onCountdownChanged += (countdown, seconds) =>
                {
                    if (countdownSeen == 0) countdownSeen = rig.Timestep;
                };

                // The intro: every player's character comes, at the default starts, inputs held.
                Assert.True(NetTest.Pump(() => rig.Controllers().TrueForAll(x => WobbleRunRig.CharacterOf(x) && rig.IsInputHeld(x)), 8000));
                // Still 0 after the intro's characters have come, so the countdown had not begun
                // during the intro.
                Assert.Equal(0UL, countdownSeen);
                Assert.All(rig.Controllers(), x => Assert.True(rig.IsInputHeld(x)));
                // A zero duration means no watch is running yet; RunToGame waits until each one is
                // above 0.
                Assert.All(rig.Controllers(), x => Assert.Equal(0UL, x.GetControllerStopWatch().GetDuration()));
                var starts = rig.Controllers().ConvertAll(x => WobbleRunRig.PositionOf(x));
                // The arrival order of the controllers is not fixed, so each default start is
                // looked for in the list instead of being matched by index.
                Assert.Contains(new Vector3(-1f, 0f, -1f), starts);
                Assert.Contains(new Vector3(1f, 0f, -1f), starts);

                rig.RunToGame();

                // Four seconds of countdown, then the game: inputs on, one start for every watch.
                ulong start = StartOf(rig.HostPlayer);
                Assert.Equal(start, StartOf(rig.RemotePlayer));
                // For example, a first tick at 10000 and a start at 14100 give 4100, inside
                // 3900..4600; the slack covers the frames pumped between ticks.
                Assert.InRange((long)(start - countdownSeen), 3900L, 4600L);
                Assert.All(rig.Controllers(), x => Assert.False(rig.IsInputHeld(x)));
                Assert.Empty(WobbleRunRig.RaceErrors());
            }
        }

        [Fact]
        public void FirstFinisherStartsThirtySecondsAndTheRaceEndsWhenAllHaveFinished()
        {
            using (WobbleRunRig rig = WobbleRunRig.Build())
            {
                rig.RunToGame();
                WobbleRunPlayerController first = rig.HostPlayer;
                WobbleRunPlayerController second = rig.RemotePlayer;

                // Lets race time pass so the first finisher has a positive time that is below the
                // second's.
                NetTest.PumpFrames(20);
                ulong finished = rig.Timestep;
                WobbleRunRig.Enter(rig.finish, first);
                Assert.True(NetTest.Pump(() => rig.FinishCountdownEnd() != 0));
                // With the default finish timer the HUD counts to 30 seconds after the entry: an
                // entry at 50000 needs an end between 80000 and 80200.
                Assert.InRange((long)(rig.FinishCountdownEnd() - finished), 30000L, 30200L);
                // The finisher's watch stops, their character goes and they are marked as done.
                ulong time = first.GetControllerStopWatch().GetDuration();
                Assert.True(NetTest.Pump(() => !WobbleRunRig.CharacterOf(first)));
                Assert.True(first.HasCompletedRace());
                Assert.True(first.GetPlayerControllerRaw().GetPlayerControllerSpectate().IsSpectating());
                // The duration is unchanged after the pump, so the watch stopped at the finish.
                Assert.Equal(time, first.GetControllerStopWatch().GetDuration());
                // No podium while a player is still racing.
                Assert.False(UnityEngine.Object.FindObjectOfType<WobbleRunWinningStage>());

                NetTest.PumpFrames(20);
                WobbleRunRig.Enter(rig.finish, second);
                // The last finisher ends the race early, well before the 30 second timer would.
                Assert.True(NetTest.Pump(() => UnityEngine.Object.FindObjectOfType<WobbleRunWinningStage>(), 3000));

                // The podium shows the finishers by time, the first on the top spot.
                WobbleRunWinningStage stage = UnityEngine.Object.FindObjectOfType<WobbleRunWinningStage>();
                TextMeshPro[] times = CabinetKit.Get<TextMeshPro[]>(stage, "timersText");
                // Waits until the second time is shown and the second player's character is back
                // on the podium.
                Assert.True(NetTest.Pump(() => times[1].gameObject.activeSelf && WobbleRunRig.CharacterOf(second), 8000));
                Assert.True(first.GetControllerStopWatch().GetDuration() < second.GetControllerStopWatch().GetDuration());
                Assert.Equal(WobbleRunRig.Shown(first.GetControllerStopWatch().GetDuration()), times[0].text);
                Assert.Equal(WobbleRunRig.Shown(second.GetControllerStopWatch().GetDuration()), times[1].text);
                Assert.Equal(new Vector3(0f, 2f, 50f), WobbleRunRig.PositionOf(first));
                Assert.Equal(new Vector3(2f, 1f, 50f), WobbleRunRig.PositionOf(second));

                // Then the host is asked: play again, or return to the lobby.
                Assert.True(NetTest.Pump(() => SessionKit.PromptButtons().Count == 2, 8000));
                Assert.Empty(WobbleRunRig.RaceErrors());
            }
        }

        [Fact]
        public void FinishTimerSettingEndsTheRaceWhenItRunsOut()
        {
            // The timer is given in seconds: 1.5 becomes an end 1500 to 1700 ms after the entry.
            var settings = new Dictionary<string, object> { { "finishtimer", 1.5f } };
            using (WobbleRunRig rig = WobbleRunRig.Build(settings: settings))
            {
                rig.RunToGame();
                ulong finished = rig.Timestep;
                WobbleRunRig.Enter(rig.finish, rig.HostPlayer);
                Assert.True(NetTest.Pump(() => rig.FinishCountdownEnd() != 0));
                Assert.InRange((long)(rig.FinishCountdownEnd() - finished), 1500L, 1700L);

                Assert.True(NetTest.Pump(() => UnityEngine.Object.FindObjectOfType<WobbleRunWinningStage>(), 5000));
                // The podium comes once the timer runs out, not at once: between 1500 and 3000 ms
                // after the entry.
                Assert.InRange((long)(rig.Timestep - finished), 1500L, 3000L);

                // The one who did not finish is not timed: one time shows, and they go to the stairs.
                WobbleRunWinningStage stage = UnityEngine.Object.FindObjectOfType<WobbleRunWinningStage>();
                TextMeshPro[] times = CabinetKit.Get<TextMeshPro[]>(stage, "timersText");
                Assert.True(NetTest.Pump(() => WobbleRunRig.CharacterOf(rig.RemotePlayer), 8000));
                Assert.True(times[0].gameObject.activeSelf);
                // The player who did not finish has no time, so the second slot stays hidden.
                Assert.False(times[1].gameObject.activeSelf);
                Assert.Equal(new Vector3(5f, 0f, 50f), WobbleRunRig.PositionOf(rig.RemotePlayer));
                Assert.Empty(WobbleRunRig.RaceErrors());
            }
        }

        [Fact]
        public void WithoutAWinningStageSpawnTheHostIsStillAskedToPlayAgain()
        {
            using (WobbleRunRig rig = WobbleRunRig.Build())
            {
                // A course whose stage spawn point is left unassigned.
                CabinetKit.Set(rig.gamemode, "winningStageSpawn", null);
                rig.RunToGame();
                WobbleRunRig.Enter(rig.finish, rig.HostPlayer);
                WobbleRunRig.Enter(rig.finish, rig.RemotePlayer);

                Assert.True(NetTest.Pump(() => SessionKit.PromptButtons().Count == 2, 8000));
                Assert.False(UnityEngine.Object.FindObjectOfType<WobbleRunWinningStage>());
                Assert.Empty(WobbleRunRig.RaceErrors());
            }
        }
    }
}
