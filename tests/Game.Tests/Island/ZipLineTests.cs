/*
 * Checks that a character grabbing a zip line's handle rides it to the end, and that the handle
 * then returns to the start. A zip line is built from start and end transforms and a handle with a
 * collider, then placed by the host. The test reads the line's mover joint and waits for its
 * target to reach the line's length. It then waits for the component to be disabled, with the
 * target back near zero.
 */
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using Game.Tests.Sandbox;
using UnityEngine;
using Xunit;

namespace Game.Tests.Island
{
    [Collection("Networking")]
    public class ZipLineTests
    {
        [Fact]
        public void APlayerRidesTheZipLineToItsEndAndTheHandleComesBack()
        {
            using (SandboxRig rig = IslandJobKit.Session())
            {
                PlayerCharacter character = IslandJobKit.SpawnCharacter(rig, rig.HostPlayer);

                // A zip line of 60 m, its handle at the start.
                GameObject prefab = SessionKit.NetworkPrefab("Game/Prefabs/Props/ZipLine.prefab", typeof(StaticObject), typeof(ZipLine));
                CabinetKit.Set(prefab.GetComponent<ZipLine>(), "startOfLine", CabinetKit.Child(prefab, "Start", Vector3.zero).transform);
                // The end lies 10 m down and 60 m along, so the line is √(10² + 60²) = √3700 ≈
                // 60.83 m long.
                CabinetKit.Set(prefab.GetComponent<ZipLine>(), "endOfLine", CabinetKit.Child(prefab, "End", new Vector3(0f, -10f, 60f)).transform);
                GameObject handle = CabinetKit.Child(prefab, "Handle", Vector3.zero);
                handle.AddComponent<BoxCollider>();
                CabinetKit.Set(prefab.GetComponent<ZipLine>(), "ziplineHandle", handle.transform);
                ZipLine zipLine = IslandJobKit.Place<ZipLine>(prefab, Vector3.zero);

                // The player grabs the handle and rides down the line; the handle goes back up once at the end.
                character.GetPlayerBody().GetRightHand().ForceGrab(zipLine.transform.Find("Handle").gameObject, null, true);
                // The joint's target position measures how far along the line the handle has been
                // driven.
                ConfigurableJoint mover = CabinetKit.Get<ConfigurableJoint>(zipLine, "moverJoint");
                float length = Vector3.Distance(Vector3.zero, new Vector3(0f, -10f, 60f));
                // The ride counts as done once the target is within 0.5 m of the end, about 60.33
                // m.
                Assert.True(NetTest.Pump(() => mover.targetPosition.magnitude > length - 0.5f, 20000), "not ridden: " + string.Join(" | ", NetTest.Errors));
                // The line disabling itself is taken as the handle's return.
                Assert.True(NetTest.Pump(() => !zipLine.enabled, 20000), "the handle did not come back");
                // After the return, the target must be back within 0.5 m of the start.
                Assert.True(mover.targetPosition.magnitude <= 0.5f);
                Assert.True(NetTest.Errors.Count == 0, string.Join(" | ", NetTest.Errors));
            }
        }
    }
}
