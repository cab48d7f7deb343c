/*
 * The construction recycle job pays for every brick delivered from rubble. A crusher machine is
 * placed away from a mission whose two spawn points each give one rubble. Each rubble is fed into
 * the machine's deposit trigger. Run then drives the seat and crusher animation events by hand
 * until bricks come out and the seat is back home. The bricks go into the mission's delivery
 * trigger. Pay is expected as one bag of 2 × OutputCount × 5.
 */
using System.Collections.Generic;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using Game.Tests.Sandbox;
using UnityEngine;
using Xunit;

namespace Game.Tests.Island
{
    [Collection("Networking")]
    public class ConstructionRecycleJobTests
    {
        [Fact]
        public void EveryOutputOfEveryRubbleIsPaidFor()
        {
            using (SandboxRig rig = IslandJobKit.Session())
            {
                PlayerController player = rig.HostPlayer;
                IslandJobKit.SpawnCharacter(rig, player);
                // At x = 30 the machine sits away from the rubble spawns at z = 5 and 6.
                ConstructionRecycleMachine machine = IslandJobKit.Place<ConstructionRecycleMachine>(Machine(), new Vector3(30f, 0f, 0f));
                GameObject mission = Mission();
                IslandJobKit.TakeJob(IslandJobKit.Dispensor<GenericJobDispensor, JobMission>(mission), player);
                List<DynamicObject> rubble = null;
                // One rubble prefab on two spawn points gives two rubble objects.
                Assert.True(NetTest.Pump(() => (rubble = Named<DynamicObject>("Rubble")).Count == 2), "no rubble: " + string.Join(" | ", NetTest.Errors));
                // The mission's only child with a ColliderTriggerEvent is its Delivery zone.
                ColliderTriggerEvent delivery = UnityEngine.Object.FindObjectOfType<ConstructionRecycleResourcesJobMission>().GetComponentInChildren<ColliderTriggerEvent>();

                // Each rubble in turn goes into the machine; its bricks are carried to the delivery.
                foreach (DynamicObject piece in rubble)
                {
                    Deliver(CabinetKit.Get<ColliderTriggerEvent>(machine, "depositTrigger"), piece);
                    List<DynamicObject> bricks = Run(machine);
                    // One crush of one rubble gives OutputCount bricks.
                    Assert.Equal(ConstructionRecycleMachine.OutputCount, bricks.Count);
                    bricks.ForEach(x => Deliver(delivery, x));
                }

                Assert.True(NetTest.Pump(() => IslandJobKit.MoneyBags(rig).Count > 0), "not paid: " + string.Join(" | ", NetTest.Errors));
                // Two rubble, each giving OutputCount bricks, are paid 5 per brick and arrive as a
                // single bag.
                Assert.Equal(new[] { 2 * ConstructionRecycleMachine.OutputCount * 5 }, IslandJobKit.MoneyBags(rig));
            }
        }

        private static void Deliver(ColliderTriggerEvent trigger, DynamicObject item)
        {
            // OnTriggerEnter is called with the collider on the item's Body child, so no physics
            // contact is needed.
            trigger.gameObject.SendMessage("OnTriggerEnter", item.GetComponentInChildren<Collider>());
            // The wait for the item to go is capped at 1000, and its result is not checked.
            NetTest.Pump(() => !item, 1000);
        }

        /// <summary>
        /// The machine works its deposit: the engine plays the seat's moves and the crusher's
        /// crush, each with its animation event, until the bricks come out.
        /// </summary>
        private static List<DynamicObject> Run(ConstructionRecycleMachine machine)
        {
            Animator seat = CabinetKit.Get<Animator>(machine, "seatAnimator");
            ConstructionRecycleMachineCrusher crusher = machine.GetComponentInChildren<ConstructionRecycleMachineCrusher>();
            // The seat rests at location 0 between deposits.
            int location = 0;
            List<DynamicObject> bricks = null;
            bool done = NetTest.Pump(() =>
            {
                // Each change of the seat's Location integer is answered once with the
                // seat-finished event; the remembered value keeps the event from repeating.
                if (seat.GetInteger("Location") != location)
                {
                    location = seat.GetInteger("Location");
                    machine.gameObject.SendMessage("AnimationEvent_FinishedSeatMovement");
                }
                // While the crusher is ready to smash, the crush event is sent on each pump until
                // it takes.
                if (CabinetKit.Get<bool>(crusher, "bReadyToSmash"))
                {
                    crusher.gameObject.SendMessage("AnimationEvent_Crush");
                }
                // The brick list is rebuilt on every pump. The run ends only when bricks exist and
                // the seat has moved back to 0.
                return (bricks = Named<DynamicObject>("Brick")).Count > 0 && location == 0;
            }, 10000);
            Assert.True(done, "the machine put out nothing: " + string.Join(" | ", NetTest.Errors));
            return bricks;
        }

        private static List<T> Named<T>(string name) where T : Component
        {
            var found = new List<T>(UnityEngine.Object.FindObjectsOfType<T>());
            // Names are matched by prefix, so instances whose names carry a suffix after the
            // prefab's name still count.
            found.RemoveAll(x => !x.name.StartsWith(name));
            return found;
        }

        private static GameObject Mission()
        {
            GameObject rubble = SessionKit.NetworkPrefab("Game/Prefabs/Construction/Rubble.prefab", typeof(DynamicObject), typeof(ConstructionRecycleDynamicObject));
            // The Body collider is what Deliver hands to the trigger.
            CabinetKit.Child(rubble, "Body", Vector3.zero).AddComponent<BoxCollider>();

            GameObject mission = SessionKit.NetworkPrefab("Game/Prefabs/Job/ConstructionRecycleResourcesJobMission.prefab", typeof(ConstructionRecycleResourcesJobMission));
            ConstructionRecycleResourcesJobMission job = mission.GetComponent<ConstructionRecycleResourcesJobMission>();
            CabinetKit.Set(job, "rawResourcePrefabs", new[] { rubble });
            // Two spawn points give the two rubble that the test waits for.
            CabinetKit.Set(job, "rawResourceSpawnPoints", new[] { CabinetKit.Child(mission, "Spawn0", new Vector3(0f, 0f, 5f)).transform, CabinetKit.Child(mission, "Spawn1", new Vector3(0f, 0f, 6f)).transform });
            CabinetKit.Set(job, "deliveryTrigger", Trigger(mission, "Delivery"));
            // Each resource delivered pays 5.
            CabinetKit.Set(job, "moneyPerResource", 5);
            return mission;
        }

        /// <summary>The recycling station with one machine, a crusher, whose rubble breaks in one crush.</summary>
        private static GameObject Machine()
        {
            GameObject brick = SessionKit.NetworkPrefab("Game/Prefabs/Construction/Brick.prefab", typeof(DynamicObject));
            CabinetKit.Child(brick, "Body", Vector3.zero).AddComponent<BoxCollider>();

            GameObject root = SessionKit.NetworkPrefab("Game/Prefabs/Construction/RecycleMachine.prefab", typeof(ConstructionRecycleMachine));
            ConstructionRecycleMachine machine = root.GetComponent<ConstructionRecycleMachine>();
            GameObject seatObject = CabinetKit.Child(root, "Seat", Vector3.zero);
            ActionEnterExitInteract seat = seatObject.AddComponent<ActionEnterExitInteract>();
            // The machine's seat holds exactly one player seat.
            CabinetKit.Set(CabinetKit.Get<object>(seat, "seatAllocation"), "playerSeats", new[] { CabinetKit.Child(seatObject, "Place", Vector3.zero).AddComponent<PlayerSeat>() });
            CabinetKit.Set(machine, "seatActionInteract", seat);
            CabinetKit.Set(machine, "seatAnimator", CabinetKit.Child(root, "SeatRig", Vector3.zero).AddComponent<Animator>());
            CabinetKit.Set(machine, "spitoutCamera", CabinetKit.Child(root, "SpitoutCamera", Vector3.zero).AddComponent<CameraFocusLookAt>());
            CabinetKit.Set(machine, "depositTrigger", Trigger(root, "Deposit"));
            CabinetKit.Set(machine, "outputPrefabs", new[] { brick.GetComponent<DynamicObject>() });
            CabinetKit.Set(machine, "outputSpawns", new[] { CabinetKit.Child(root, "Output", new Vector3(0f, 0f, -3f)).transform });

            GameObject crusherObject = CabinetKit.Child(root, "Crusher", Vector3.zero);
            ConstructionRecycleMachineCrusher crusher = crusherObject.AddComponent<ConstructionRecycleMachineCrusher>();
            // The crusher works at seat location 1, so a run moves the seat from 0 to 1 and back.
            CabinetKit.Set(crusher, "seatLocation", 1);
            CabinetKit.Set(crusher, "seatInteract", seat);
            CabinetKit.Set(crusher, "turnOnGameObjects", new GameObject[0]);
            GameObject rubbleObject = CabinetKit.Child(crusherObject, "Rubble", Vector3.zero);
            ConstructionRecycleMachineCrusher_Rubble rubble = rubbleObject.AddComponent<ConstructionRecycleMachineCrusher_Rubble>();
            // Whole and Crushed are the rubble's two states, so it breaks in one crush.
            CabinetKit.Set(rubble, "rubbleGameObjects", new[] { CabinetKit.Child(rubbleObject, "Whole", Vector3.zero), CabinetKit.Child(rubbleObject, "Crushed", Vector3.zero) });
            CabinetKit.Set(crusher, "rubble", rubble);
            Transform place = CabinetKit.Child(crusherObject, "Place", Vector3.zero).transform;
            // Start, crusher and end share one transform, so the rubble never has to travel
            // between them.
            CabinetKit.Set(crusher, "rubbleStartTransform", place);
            CabinetKit.Set(crusher, "rubbleCrusherTransform", place);
            CabinetKit.Set(crusher, "rubbleEndTransform", place);
            CabinetKit.Set(crusher, "conveyorBelt", CabinetKit.Child(crusherObject, "Belt", Vector3.zero).AddComponent<ConveyorBeltPlatform>());
            // The crusher is the machine's only type.
            CabinetKit.Set(machine, "machineTypes", new ConstructionRecycleMachineType[] { crusher });
            return root;
        }

        private static ColliderTriggerEvent Trigger(GameObject parent, string name)
        {
            GameObject zone = CabinetKit.Child(parent, name, Vector3.zero);
            // As a trigger, the zone reports entries instead of blocking them.
            zone.AddComponent<BoxCollider>().isTrigger = true;
            return zone.AddComponent<ColliderTriggerEvent>();
        }
    }
}
