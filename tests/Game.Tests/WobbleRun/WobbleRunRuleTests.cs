/*
 * Tests the race rules in WobbleRun. NewLine builds a three-point course line from a reset engine
 * loop, and three facts read progress along it. Two further facts drive a networked rig into the
 * game, disposing it through using. One checks that the podium is ordered by time. The other
 * checks that a late joiner shares the race clock.
 */
using System.Collections.Generic;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using ModWobblyLife;
using ModWobblyLife.Network;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests.WobbleRun
{
    /// <summary>
    /// The rules the race rests on: the order of times on the podium, the progress along the
    /// course's line, and the state a player who joins during the race is given.
    /// </summary>
    public class WobbleRunRuleTests
    {
        /// <summary>The course's line: (0,0,0) to (0,0,10) to (10,0,10), 20 long.</summary>
        private static WobbleRunPositionLineSystem NewLine()
        {
            EngineLoop.Reset();
            var line = new GameObject("PositionLine");
            // The line is built inactive so the system only wakes, at WakeSceneObjects, after
            // pointParent has been set.
            line.SetActive(false);
            GameObject points = CabinetKit.Child(line, "Points", Vector3.zero);
            CabinetKit.Child(points, "P0", new Vector3(0f, 0f, 0f));
            CabinetKit.Child(points, "P1", new Vector3(0f, 0f, 10f));
            CabinetKit.Child(points, "P2", new Vector3(10f, 0f, 10f));
            WobbleRunPositionLineSystem system = line.AddComponent<WobbleRunPositionLineSystem>();
            CabinetKit.Set(system, "pointParent", points.transform);
            SceneManager.WakeSceneObjects(line);
            return system;
        }

        [Fact]
        public void ProgressOnALaterStretchCountsTheStretchesBefore()
        {
            // (5,0,10) lies 5 along the second stretch: 10 for the first stretch plus 5 is 15 of
            // 20, so 0.75, compared to 4 decimal places.
            Assert.Equal(0.75f, NewLine().GetPercentageThroughLine(new Vector3(5f, 0f, 10f)), 4);
        }

        [Fact]
        public void ProgressBehindTheStartIsNone()
        {
            // A point 5 behind the first point is held at 0 rather than going negative.
            Assert.Equal(0f, NewLine().GetPercentageThroughLine(new Vector3(0f, 0f, -5f)));
        }

        [Fact]
        public void ProgressPastTheEndIsAll()
        {
            // A point 10 beyond the last point is held at 1.
            Assert.Equal(1f, NewLine().GetPercentageThroughLine(new Vector3(20f, 0f, 10f)));
        }

        [Fact]
        public void ThePodiumOrdersFinishersByTimeNotByFinishing()
        {
            using (WobbleRunRig rig = WobbleRunRig.Build())
            {
                rig.RunToGame();
                WobbleRunWinningStage stage = null;
                WobbleRunWinningStage prefab = CabinetKit.Get<WobbleRunWinningStage>(rig.gamemode, "winningStagePrefab");
                // The stage arrives through the spawn callback, so the test pumps until it exists
                // and has its network object.
                ModNetworkManager.Instance.InstantiateNetworkPrefab(prefab.gameObject, x => stage = x as WobbleRunWinningStage, new Vector3(0f, 0f, 50f), Quaternion.identity);
                Assert.True(NetTest.Pump(() => stage && stage.modNetworkObject != null));

                // The host comes first in the dictionary but has the slower time, so only sorting
                // puts the remote player first.
                var times = new Dictionary<WobbleRunPlayerController, ulong> { { rig.HostPlayer, 9000UL }, { rig.RemotePlayer, 5000UL } };
                stage.ServerShowWinners(rig.gamemode, "Winners", times);

                Assert.True(NetTest.Pump(() => stage.IsWinningStageDone() && WobbleRunRig.CharacterOf(rig.HostPlayer), 8000));
                TextMeshPro[] texts = CabinetKit.Get<TextMeshPro[]>(stage, "timersText");
                // 5000 is shown as 0:05.000, with the last part at reduced size.
                Assert.Equal("0:05.<size=60%>000</size>", texts[0].text);
                Assert.Equal("0:09.<size=60%>000</size>", texts[1].text);
                // The fastest player stands 2 above the stage spawned at (0,0,50).
                Assert.Equal(new Vector3(0f, 2f, 50f), WobbleRunRig.PositionOf(rig.RemotePlayer));
            }
        }

        [Fact]
        public void APlayerJoiningDuringTheRaceRacesOnTheSameClock()
        {
            using (WobbleRunRig rig = WobbleRunRig.Build())
            {
                rig.RunToGame();
                // The host's start timestep is read before anyone joins, as the reference clock.
                ulong start = CabinetKit.Get<ulong>(rig.HostPlayer.GetControllerStopWatch(), "startTimestep");

                rig.AddRemotePlayer();
                Assert.True(NetTest.Pump(() => rig.Controllers().Count == 3, 8000));
                WobbleRunPlayerController late = rig.Controllers()[2];
                Assert.True(NetTest.Pump(() => late.GetControllerStopWatch().GetDuration() > 0));

                // The late joiner's stopwatch takes the host's start rather than the moment it
                // joined, and its input isn't held.
                Assert.Equal(start, CabinetKit.Get<ulong>(late.GetControllerStopWatch(), "startTimestep"));
                Assert.False(rig.IsInputHeld(late));

                // Once the others have finished, the one who joined late is still racing.
                WobbleRunRig.Enter(rig.finish, rig.HostPlayer);
                WobbleRunRig.Enter(rig.finish, rig.RemotePlayer);
                // With both earlier players through the finish, the third keeps the race going.
                Assert.True(rig.gamemode.IsSomeoneStillPlaying());
            }
        }
    }
}
