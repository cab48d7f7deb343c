using System.Collections.Generic;
using System.Linq;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using UnityEngine;
using Xunit;

namespace Game.Tests.Start
{
    /// <summary>The start's road vehicles on the island: a placed car driven, crashed and repaired, and the island's traffic car, in a random colour, taken from its driver.</summary>
    public class RoadVehicleTests
    {
        [Fact]
        public void APlacedCarIsEnteredDrivenCrashedAndRepairedAtTheRepairShop()
        {
            Isolated.Run(typeof(RoadVehicleTests), nameof(RepairBody));
        }

        private static void RepairBody()
        {
            var session = new HostSession();
            GameObject car = SessionKit.Registered<GameObject>("Game/Prefabs/Vehicles/Car.prefab");

            // The repair shop: its shutter, the triggers before and behind the shutter, and the bay.
            GameObject shop = SessionKit.NetworkPrefab("Game/Prefabs/Shops/VehicleRepairShop.prefab", typeof(VehicleRepairShop));
            void Trigger(string name, string field)
            {
                GameObject trigger = CabinetKit.Child(shop, name, Vector3.zero);
                trigger.AddComponent<BoxCollider>().isTrigger = true;
                CabinetKit.Set(shop.GetComponent<VehicleRepairShop>(), field, trigger.AddComponent<VehicleTriggerEvent>());
            }
            CabinetKit.Set(shop.GetComponent<VehicleRepairShop>(), "shutterDoor", CabinetKit.Child(shop, "Shutter", Vector3.zero).AddComponent<ShutterDoor>());
            Trigger("ShutterTrigger", "shutterDoorTrigger");
            Trigger("ShutterSensor", "shutterDoorSensorTrigger");
            Trigger("Bay", "repairTrigger");
            session.Start();
            GameObject[] placed = session.Load(car, shop);
            PlayerController player = CabinetSeat.SpawnLocalPlayer(0);
            Assert.True(NetTest.Pump(() => player.HasRecievedSave()));

            // The player gets into the car standing on the island (it is swapped for its replacement) and drives off.
            placed[0].GetComponent<ActionEnterExitInteract>().RequestEnter(player);
            PlayerVehicleRoad driven = null;
            Assert.True(NetTest.Pump(() => (driven = Object.FindObjectsOfType<PlayerVehicleRoad>().FirstOrDefault(x => x.gameObject != placed[0] && x.networkObject != null && x.GetDriverPlayerController() == player))), string.Join("\n", session.errors));
            // The driver's camera follows the car.
            Assert.Same(driven.GetComponent<CameraFocusVehicle>(), player.GetCurrentCameraFocus());
            Rewired.Player input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
            input.SetAxisStandIn("Acceleration", 1f);
            NetTest.PumpFrames(10);
            Assert.NotEqual(0f, CabinetKit.Get<List<AxleInfo>>(driven.GetComponent<PlayerVehicleRoadMovement>(), "axleInfos")[1].leftWheel.motorTorque);
            input.SetAxisStandIn("Acceleration", 0f);

            // It runs head-on into a wall six times, a crash every 2/3 s: its health falls, the body shows its damage and smokes.
            PlayerVehicleRoadDestructable destructable = driven.GetComponent<PlayerVehicleRoadDestructable>();
            MeshFilter body = CabinetKit.Get<MeshFilter>(destructable, "bodyFilter");
            Collider wall = new GameObject("Wall").AddComponent<BoxCollider>();
            for (int i = 0; i < 6; i++)
            {
                NetTest.PumpFrames(40);
                driven.gameObject.SendMessage("OnCollisionEnter", new Collision(wall, new Vector3(0f, 0f, -15f), default, new ContactPoint(driven.transform.position, Vector3.back, driven.GetComponent<Collider>(), wall)));
            }
            Assert.Equal(40, destructable.GetHealth());
            Assert.Same(CabinetKit.Get<Mesh>(destructable, "damagedBodyMesh"), body.sharedMesh);
            BaseParticle smoke = CabinetKit.Get<BaseParticleInstance>(destructable, "damagedSmokeParticle").spawnTransform.GetComponentInChildren<BaseParticle>();
            Assert.True(smoke.IsPlaying() && smoke.transform.IsChildOf(driven.transform));

            // It drives through the shutter, which opens and closes behind it, into the bay, where it is repaired.
            Collider carCollider = driven.GetComponent<Collider>();
            VehicleRepairShop repairShop = placed[1].GetComponent<VehicleRepairShop>();
            CabinetKit.Get<VehicleTriggerEvent>(repairShop, "shutterDoorTrigger").gameObject.SendMessage("OnTriggerEnter", carCollider);
            Assert.True(NetTest.Pump(() => CabinetKit.Get<ShutterDoor>(repairShop, "shutterDoor").IsOpen()));
            CabinetKit.Get<VehicleTriggerEvent>(repairShop, "repairTrigger").gameObject.SendMessage("OnTriggerEnter", carCollider);
            CabinetKit.Get<VehicleTriggerEvent>(repairShop, "shutterDoorTrigger").gameObject.SendMessage("OnTriggerExit", carCollider);
            Assert.True(NetTest.Pump(() => destructable.GetHealth() == 100), string.Join("\n", session.errors));
            Assert.Same(CabinetKit.Get<Mesh>(destructable, "fineBodyMesh"), body.sharedMesh);
            Assert.False(smoke.IsPlaying());
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
            HostSession.Stop();
        }

        [Fact]
        public void TheIslandsTrafficBringsAClothedDriverWhoIsThrownOutAsARagdollWhenTheCarIsTaken()
        {
            Isolated.Run(typeof(RoadVehicleTests), nameof(TrafficBody));
        }

        private static void TrafficBody() => PlayerUITests.OnTheIsland((player, errors) =>
        {
            // The island's traffic brings a car onto its road, with a driver dressed in the NPCs' clothes.
            PlayerVehicleRoad trafficCar = null;
            PlayerNPCVehicle driver = null;
            Assert.True(EngineLoop.RunUntil(() => (driver = Object.FindObjectOfType<PlayerNPCVehicle>()) && driver.GetActiveSeat() && (trafficCar = driver.GetActiveSeat().GetComponentInParent<PlayerVehicleRoad>()), 1200), string.Join("\n", errors));
            Assert.Contains(Object.FindObjectsOfType<RoadNode>(), x => Vector3.Distance(x.transform.position, trafficCar.transform.position) < 1f);
            Assert.NotEqual(0, UnitySingleton<TrafficManager>.Instance.GetTrafficCount());
            CharacterCustomize clothes = driver.GetComponent<CharacterCustomize>();
            Assert.True(clothes.GetClothingHat() && clothes.GetClothingTop());
            // Its paint is a random colour: full saturation, brightness at least 0.7.
            Color.RGBToHSV(trafficCar.GetComponent<PlayerVehicleCustomizeColour>().GetPrimaryColour(), out _, out float saturation, out float brightness);
            Assert.True(saturation > 0.99f && brightness >= 0.7f, "the traffic car's colour is " + trafficCar.GetComponent<PlayerVehicleCustomizeColour>().GetPrimaryColour());

            // The player takes the car: the driver is thrown out as a ragdoll in the driver's clothes.
            CabinetSeat.Enter(trafficCar.gameObject, player);
            Assert.Equal(player, trafficCar.GetDriverPlayerController());
            CharacterCustomize ragdoll = null;
            Assert.True(EngineLoop.RunUntil(() => !driver && (ragdoll = Object.FindObjectsOfType<CharacterCustomize>().FirstOrDefault(x => x.GetComponent<DynamicObject>())) && ragdoll.GetClothingHat() && ragdoll.GetClothingTop(), 300), string.Join("\n", errors));
            EngineLoop.Run(10);
        });
    }
}
