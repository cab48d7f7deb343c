/*
 * Checks that the farm plowing job raises its field when taken, and that working the ground
 * completes the job and pays for it. The session from IslandJobKit supplies the managers and a
 * solid character. The mission prefab gets a pay amount and a field that the job's dispensor hands
 * out. The test waits for the field to be fully raised and then flattens it. It then expects
 * exactly one money bag holding the mission's pay, with the player left without an active job.
 */
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using Game.Tests.Sandbox;
using UnityEngine;
using Xunit;

namespace Game.Tests.Island
{
    [Collection("Networking")]
    public class FarmJobTests
    {
        [Fact]
        public void PlowingIsCompletedAndPaidOnceTheGroundIsWorked()
        {
            using (SandboxRig rig = IslandJobKit.Session())
            {
                PlayerController player = rig.HostPlayer;
                IslandJobKit.SpawnCharacter(rig, player);

                // The plowing job with its field.
                GameObject mission = SessionKit.NetworkPrefab("Game/Prefabs/Job/FarmPlowingJobMission.prefab", typeof(FarmPlowingJobMission));
                // The 20 set here is the amount that the single money bag must hold in the final
                // check.
                CabinetKit.Set(mission.GetComponent<FarmPlowingJobMission>(), "money", 20);
                GameObject field = CabinetKit.Child(mission, "Field", Vector3.zero);
                var mesh = new Mesh();
                // The mesh carries only bounds, a 10 by 10 area with no height, and no vertices.
                mesh.bounds = new Bounds(Vector3.zero, new Vector3(10f, 0f, 10f));
                field.AddComponent<MeshFilter>().sharedMesh = mesh;
                field.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
                CabinetKit.Set(field.AddComponent<MeshGroundDisplacement>(), "bCalculatePercentages", true);
                IslandJobKit.TakeJob(IslandJobKit.Dispensor<FarmPlowingJobDispensor, FarmPlowingJobMission>(mission), player);
                MeshGroundDisplacement ground = null;
                // The ground is searched for by type only after the job is taken. The assignment
                // inside the lambda keeps the instance found so it can be flattened below.
                Assert.True(NetTest.Pump(() => (ground = UnityEngine.Object.FindObjectOfType<MeshGroundDisplacement>()) && ground.GetRaisedPercent() == 100f), "the field was not raised: " + string.Join(" | ", NetTest.Errors));

                // The whole field is plowed (the stand-in's physics has no ray hits for single
                // furrows, so the plow's passes come as the ground's own flattening).
                ground.Flatten();

                // Pay arrives after network frames, so the bags are waited for before their
                // amounts are compared.
                Assert.True(NetTest.Pump(() => IslandJobKit.MoneyBags(rig).Count > 0), "not paid: " + string.Join(" | ", NetTest.Errors));
                // A second payout would give [20, 20] and fail here, so this also checks that the
                // job pays once.
                Assert.Equal(new[] { 20 }, IslandJobKit.MoneyBags(rig));
                Assert.True(player.GetPlayerControllerEmployment().GetActiveJob() == null);
            }
        }
    }
}
