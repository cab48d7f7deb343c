/*
 * Each test builds a Wobble Run session through WobbleRunRig, a host plus one remote peer with the
 * race scene loaded, and tears it down when the using block ends. Most tests call RunToGame first,
 * so every player's stopwatch is running before anything is checked. They stand in for physics by
 * sending trigger and collision messages to course objects. NetTest then pumps the engine until
 * the host shows the expected state. The settings test only pumps a few frames after the scene
 * loads.
 */
using System.Collections.Generic;
using Game.Tests.Networking;
using UnityEngine;
using Xunit;

namespace Game.Tests.WobbleRun
{
    /// <summary>
    /// On the course, during the race: checkpoints, deaths, the checkpoint setting, obstacles.
    /// </summary>
    public class WobbleRunCourseTests
    {
        [Fact]
        public void CheckpointsKeepEachPlayersFurthest()
        {
            using (WobbleRunRig rig = WobbleRunRig.Build())
            {
                rig.RunToGame();
                WobbleRunPlayerController player = rig.HostPlayer;
                WobbleRunPlayerController other = rig.RemotePlayer;

                // The host player reaches the far checkpoint before the near one, and the assert
                // below expects the far one to stay, so a later, nearer checkpoint must not
                // replace it; the remote player only touches the near one.
                WobbleRunRig.Enter(rig.checkpointFar, player);
                WobbleRunRig.Enter(rig.checkpointNear, player);
                WobbleRunRig.Enter(rig.checkpointNear, other);

                WobbleRunCheckpointSystem system = UnitySingleton<WobbleRunCheckpointSystem>.Instance;
                Assert.Same(rig.checkpointFar, system.GetCheckpoint(player));
                Assert.Same(rig.checkpointNear, system.GetCheckpoint(other));
            }
        }

        [Fact]
        public void ADeathDuringTheRaceRespawnsThePlayerAtTheirCheckpoint()
        {
            using (WobbleRunRig rig = WobbleRunRig.Build())
            {
                rig.RunToGame();
                WobbleRunPlayerController player = rig.HostPlayer;
                WobbleRunRig.Enter(rig.checkpointNear, player);
                PlayerCharacter before = WobbleRunRig.CharacterOf(player);

                rig.deathArea.gameObject.SendMessage("OnTriggerEnter", WobbleRunRig.BodyOf(player));

                // The wait ends on a character that exists and differs from the one held before,
                // so the respawn must bring a new character rather than move the old one.
                Assert.True(NetTest.Pump(() => WobbleRunRig.CharacterOf(player) && WobbleRunRig.CharacterOf(player) != before));
                // The near checkpoint sits at (0,0,4) and its respawn point one unit further along
                // z, giving (0,0,5).
                Assert.Equal(new Vector3(0f, 0f, 5f), WobbleRunRig.PositionOf(player));
            }
        }

        [Fact]
        public void CheckpointsAreRemovedWhenTheSettingTurnsThemOff()
        {
            var settings = new Dictionary<string, object> { { "checkpointsenabled", false } };
            using (WobbleRunRig rig = WobbleRunRig.Build(settings: settings))
            {
                // No RunToGame here: the checkpoints are gone within a few frames of the scene
                // coming up, and a destroyed object reads as false while the finish stays.
                NetTest.PumpFrames(5);
                Assert.False(rig.checkpointNear);
                Assert.False(rig.checkpointFar);
                Assert.True(rig.finish);
            }
        }

        [Fact]
        public void AnObstacleRunsOnlyWhileAPlayerIsInItsArea()
        {
            using (WobbleRunRig rig = WobbleRunRig.Build())
            {
                rig.RunToGame();
                Vector3 rest = rig.obstacleBody.position;
                NetTest.PumpFrames(10);
                // With no player in its area, ten frames must leave the arm where it was.
                Assert.Equal(rest, rig.obstacleBody.position);

                WobbleRunRig.Enter(rig.obstacleArea, rig.HostPlayer);
                NetTest.PumpFrames(10);
                Assert.True(rig.obstacle.IsObstacleEnabled());
                Vector3 moved = rig.obstacleBody.position;
                Assert.True(moved.x > rest.x);

                WobbleRunRig.Exit(rig.obstacleArea, rig.HostPlayer);
                // Two frames let the stop take hold; the position taken then must not change over
                // the next ten.
                NetTest.PumpFrames(2);
                Vector3 stopped = rig.obstacleBody.position;
                NetTest.PumpFrames(10);
                Assert.False(rig.obstacle.IsObstacleEnabled());
                Assert.Equal(stopped, rig.obstacleBody.position);
            }
        }

        [Fact]
        public void AnImpactKnocksAPlayerOutAndAGentleTouchDoesNot()
        {
            using (WobbleRunRig rig = WobbleRunRig.Build())
            {
                rig.RunToGame();
                NetTest.PumpFrames(120);
                RagdollController gentle = WobbleRunRig.CharacterOf(rig.RemotePlayer).GetRagdollController();
                RagdollController hit = WobbleRunRig.CharacterOf(rig.HostPlayer).GetRagdollController();

                // The two hits differ only in the vector passed, 1.5 against 3 along x, so the
                // knockout threshold lies between them.
                rig.obstacleBody.gameObject.SendMessage("OnCollisionEnter", new Collision(WobbleRunRig.BodyOf(rig.RemotePlayer), new Vector3(1.5f, 0f, 0f)));
                rig.obstacleBody.gameObject.SendMessage("OnCollisionEnter", new Collision(WobbleRunRig.BodyOf(rig.HostPlayer), new Vector3(3f, 0f, 0f)));

                Assert.False(gentle.IsKnockedout());
                Assert.True(hit.IsKnockedout());
            }
        }
    }
}
