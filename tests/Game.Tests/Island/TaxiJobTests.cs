/*
 * Checks the taxi job from start to pay. A seated driver takes the job, and the job switches on a
 * pickup whose waiting people board when the taxi enters its zone. The passengers get off at the
 * dropoff, and quitting the job pays per passenger carried. The street is built from networked
 * prefabs that the helpers below assemble with a trigger zone and three people per stop. Zone
 * entry is sent straight to the trigger component rather than through driving physics.
 */
using System.Linq;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using Game.Tests.Sandbox;
using UnityEngine;
using Xunit;

namespace Game.Tests.Island
{
    [Collection("Networking")]
    public class TaxiJobTests
    {
        /// <summary>
        /// Used both to configure the mission and to compute the expected pay.
        /// </summary>
        private const int MoneyPerPassenger = 10;

        [Fact]
        public void PassengersArePickedUpDroppedOffAndPaidFor()
        {
            using (SandboxRig rig = IslandJobKit.Session())
            {
                PlayerController player = rig.HostPlayer;
                IslandJobKit.SpawnCharacter(rig, player);

                // The street: a taxi, a pickup with its people waiting (switched off until a
                // driver is sent there) and a dropoff.
                PlayerVehicle taxi = IslandJobKit.Place<PlayerVehicle>(Taxi(), new Vector3(0f, 0f, 20f));
                TaxiJobPickup pickup = IslandJobKit.Place<TaxiJobPickup>(Stop(typeof(TaxiJobPickup)), new Vector3(50f, 0f, 0f));
                // The pickup starts inactive, so its activation after the job is taken shows that
                // the job sent the driver there.
                pickup.gameObject.SetActive(false);
                TaxiJobDropoff dropoff = IslandJobKit.Place<TaxiJobDropoff>(Stop(typeof(TaxiJobDropoff)), new Vector3(-50f, 0f, 0f));
                GameObject mission = SessionKit.NetworkPrefab("Game/Prefabs/Job/TaxiJobMission.prefab", typeof(TaxiJobMission));
                CabinetKit.Set(mission.GetComponent<TaxiJobMission>(), "moneyPerPassenger", MoneyPerPassenger);
                TaxiJobDispensor dispensor = IslandJobKit.Dispensor<TaxiJobDispensor, TaxiJobMission>(mission);

                // The player gets in the taxi and takes the job.
                ActionEnterExitInteract seat = taxi.GetComponent<ActionEnterExitInteract>();
                seat.RequestEnter(player);
                // The job is taken only after the player is the taxi's driver.
                Assert.True(NetTest.Pump(() => taxi.GetDriverPlayerController() == player), "not seated: " + string.Join(" | ", NetTest.Errors));
                IslandJobKit.TakeJob(dispensor, player);
                Assert.True(NetTest.Pump(() => pickup.gameObject.activeSelf && player.GetPlayerControllerEmployment().GetActiveJob()), "no pickup: " + string.Join(" | ", NetTest.Errors));
                // The people waiting get their clothes before they can board.
                NetTest.Pump(() => pickup.GetNPCs().All(x => !x.GetComponent<CharacterNPCRandomClothes>()));
                int waiting = pickup.GetNPCs().Count(x => x.gameObject.activeSelf);
                // Each stop has three people, so between 1 and 3 may be active.
                Assert.InRange(waiting, 1, 3);

                Drive(taxi, pickup.gameObject);
                // Entering the pickup's zone boards its people and switches the pickup off again.
                Assert.False(pickup.gameObject.activeSelf);
                Drive(taxi, dropoff.gameObject);
                // The passengers get off at the dropoff.
                Assert.True(NetTest.Pump(() => dropoff.GetComponentsInChildren<PlayerNPCController>().Length == waiting), "nobody got off: " + string.Join(" | ", NetTest.Errors));

                // Quitting the job is what triggers the payout that the next lines wait for.
                player.GetPlayerControllerEmployment().RequestQuitJob(false);
                Assert.True(NetTest.Pump(() => IslandJobKit.MoneyBags(rig).Count > 0), "not paid: " + string.Join(" | ", NetTest.Errors));
                // For example, 2 people waiting give one bag of 2 × 10 = 20.
                Assert.Equal(new[] { waiting * MoneyPerPassenger }, IslandJobKit.MoneyBags(rig));
            }
        }

        /// <summary>The taxi drives into a stop's zone.</summary>
        private static void Drive(PlayerVehicle taxi, GameObject stop)
        {
            // SendMessage calls OnTriggerEnter on the zone's components directly, passing the
            // taxi's body collider as the one that entered.
            stop.GetComponentInChildren<ColliderTriggerEvent>().gameObject.SendMessage("OnTriggerEnter", taxi.GetComponentInChildren<BoxCollider>());
            // Two frames let the job react to the zone entry before the caller checks the result.
            NetTest.PumpFrames(2);
        }

        private static GameObject Taxi()
        {
            // The taxi prefab carries PlayerBumperCar and the enter/exit action that seats the
            // driver.
            GameObject taxi = SessionKit.NetworkPrefab("Game/Prefabs/Vehicles/Taxi.prefab", typeof(PlayerBumperCar), typeof(ActionEnterExitInteract));
            CabinetKit.Child(taxi, "Body", Vector3.zero).AddComponent<BoxCollider>();
            PlayerSeat seat = CabinetKit.Child(taxi, "Seat", Vector3.zero).AddComponent<PlayerSeat>();
            // The enter/exit action's seat allocation gets this single seat as its only player
            // seat, and it is the seat the driver takes.
            CabinetKit.Set(CabinetKit.Get<object>(taxi.GetComponent<ActionEnterExitInteract>(), "seatAllocation"), "playerSeats", new[] { seat });
            return taxi;
        }

        /// <summary>A pickup or dropoff: its zone and its three places for people.</summary>
        private static GameObject Stop(System.Type type)
        {
            // The prefab path is built from the stop's type name, so one helper builds both the
            // pickup and the dropoff.
            GameObject stop = SessionKit.NetworkPrefab("Game/Prefabs/Job/Taxi/" + type.Name + ".prefab", type);
            GameObject zone = CabinetKit.Child(stop, "Zone", Vector3.zero);
            zone.AddComponent<BoxCollider>().isTrigger = true;
            CabinetKit.Set(stop.GetComponent(type), "triggerEvent", zone.AddComponent<ColliderTriggerEvent>());
            var npcs = new PlayerNPCController[3];
            for (int i = 0; i < npcs.Length; i++)
            {
                GameObject npc = CabinetKit.Child(stop, "Person" + i, new Vector3(i, 0f, 2f));
                npc.AddComponent<CharacterCustomize>();
                npc.AddComponent<VanishComponent>();
                npcs[i] = npc.AddComponent<PlayerNPCController>();
            }
            // The three people, one metre apart and two metres in front of the stop, are the
            // stop's only NPC controllers.
            CabinetKit.Set(stop.GetComponent(type), "npcControllers", npcs);
            return stop;
        }
    }
}
