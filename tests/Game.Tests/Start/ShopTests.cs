using System.Collections.Generic;
using System.Linq;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Start
{
    /// <summary>The start's vehicles and pets in the island's shops, bought as a player buys them.</summary>
    public class ShopTests
    {
        [Fact]
        public void AVehicleBoughtComesToThePhoneBoxAndIsDriven()
        {
            Isolated.Run(typeof(ShopTests), nameof(Body));
        }

        private static void Body()
        {
            var session = new HostSession();
            VehicleAssetReference car = SessionKit.Registered<AllVehiclesAssetReferences>("Game/ScriptableObject/Data/AllVehiclesAssetReferences.asset").GetAllVehicleReferences()[0];

            // The shops: the vehicle shop selling the car, the phone box bringing any of the start's vehicles.
            GameObject vehicleShop = Shop(typeof(VehicleShop), typeof(VehicleShopDisplay));
            var vehicles = ScriptableObject.CreateInstance<ShopVehiclesCatalog>();
            CabinetKit.Set(vehicles, "vehicles", new[] { new ShopVehicleItem { vehiclePrefab = car.prefab } });
            CabinetKit.Set(vehicleShop.GetComponent<VehicleShop>(), "catalog", vehicles);
            GameObject phoneBox = Shop(typeof(TelephoneBox), typeof(TelephoneBoxVehicleDisplay));
            var available = ScriptableObject.CreateInstance<VehiclesScriptableObject>();
            CabinetKit.Set(available, "vehiclePrefabReferences", new[] { car.prefab });
            CabinetKit.Set(phoneBox.GetComponent<TelephoneBox>(), "avaliableVehiclesData", available);
            CabinetKit.Set(phoneBox.GetComponent<TelephoneBox>(), "vehicleSpawnTransform", CabinetKit.Child(phoneBox, "Spawn", new Vector3(0f, 0f, 10f)).transform);
            session.Start();
            GameObject[] placed = session.Load(vehicleShop, phoneBox);
            PlayerController player = CabinetSeat.SpawnLocalPlayer(0);
            Assert.True(NetTest.Pump(() => player.HasRecievedSave()));

            // The player buys the car on the shop's screen, then calls it at the phone box and is seated in it.
            CabinetSeat.Enter(placed[0], player);
            UIPlayerBasedShopVehiclesCanvas screen = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedShopVehiclesCanvas>(true);
            Assert.True(NetTest.Pump(() => screen.IsShowing()));
            MenuPlayer.Press(CabinetKit.Get<Button>(screen, "buyButton"));
            Assert.True(NetTest.Pump(() => player.GetPlayerControllerUnlocker().IsVehicleUnlocked(car.vehicleGuid)), string.Join("\n", session.errors));
            CabinetSeat.Enter(placed[1], player);
            TelephoneBoxVehicleDisplay phoneDisplay = Object.FindObjectOfType<TelephoneBoxVehicleDisplay>();
            Assert.True(phoneDisplay.HasVehicles());
            phoneDisplay.Apply();
            PlayerVehicleRoad driven = null;
            Assert.True(NetTest.Pump(() => (driven = Object.FindObjectsOfType<PlayerVehicleRoad>().FirstOrDefault(x => x.networkObject != null && x.GetDriverPlayerController() == player))), string.Join("\n", session.errors));

            // The driver accelerates and steers: the rear wheels drive, the front wheels turn.
            Rewired.Player input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
            input.SetAxisStandIn("Acceleration", 1f);
            input.SetAxisStandIn("SteerAxis", -0.5f);
            NetTest.PumpFrames(10);
            AxleInfo[] axles = CabinetKit.Get<System.Collections.Generic.List<AxleInfo>>(driven.GetComponent<PlayerVehicleRoadMovement>(), "axleInfos").ToArray();
            Assert.NotEqual(0f, axles[1].leftWheel.motorTorque);
            Assert.True(axles[0].leftWheel.steerAngle < 0f && axles[0].leftWheel.motorTorque == 0f);
            input.SetAxisStandIn("Acceleration", 0f);
            input.SetAxisStandIn("SteerAxis", 0f);
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
            HostSession.Stop();
        }

        [Fact]
        public void APetAdoptedOnItsScreenIntoAPickedSlotFollowsThePlayer()
        {
            Isolated.Run(typeof(ShopTests), nameof(AdoptBody));
        }

        private static void AdoptBody()
        {
            var session = new HostSession();
            PlayerController player = BuyAtThePetShop(session, 0, out PetAssetReference dog);

            // The slot picker asks where to keep the new pet; the player picks the first slot, and the dog comes out as the player's pet.
            UIPlayerBasedPromptPetSlotPicker picker = player.GetPlayerBasedUI().GetUIPromptCanvas().GetPetSlotPicker();
            Assert.True(picker.IsShowing(), string.Join("\n", session.errors));
            MenuPlayer.Press(picker.GetComponentInChildren<UIPetSlot>().GetComponentInChildren<Button>());
            Assert.False(picker.IsShowing());
            Assert.True(NetTest.Pump(() => Object.FindObjectsOfType<Pet>().Any(x => x.networkObject != null && x.GetGuid() == dog.GetGuid())), string.Join("\n", session.errors));
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
            HostSession.Stop();
        }

        [Fact]
        public void AnItemThePlayerCannotAffordIsRefusedWithAPrompt()
        {
            Isolated.Run(typeof(ShopTests), nameof(TooDearBody));
        }

        private static void TooDearBody()
        {
            var session = new HostSession();

            // The player, with no money, asks to adopt the dog on the adoption screen: the not-enough-money prompt answers, and OK closes it.
            PlayerController player = BuyAtThePetShop(session, 500, out _);
            UIPlayerBasedPromptBasicPrompt prompt = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedPromptBasicPrompt>(true);
            Assert.True(prompt.IsShowing());
            Assert.Equal("Not enough money", CabinetKit.Get<TMPro.TextMeshProUGUI>(prompt, "titleText").text);
            List<GameObject> buttons = CabinetKit.Get<List<GameObject>>(prompt, "buttons");
            Assert.Equal("OK", Assert.Single(buttons).GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            MenuPlayer.Press(buttons[0].GetComponent<Button>());
            Assert.False(prompt.IsShowing());
            NetTest.PumpFrames(10);
            Assert.DoesNotContain(Object.FindObjectsOfType<Pet>(), x => x.networkObject != null);
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
            HostSession.Stop();
        }

        /// <summary>
        /// The pet shop selling the start's dog at the cost, and a player with no money at it who presses the adoption
        /// screen's buy button; returns the player.
        /// </summary>
        private static PlayerController BuyAtThePetShop(HostSession session, int cost, out PetAssetReference dog)
        {
            dog = CabinetKit.Get<PetAssetReference[]>(SessionKit.Registered<AllPetsScriptableObject>("Game/ScriptableObject/Data/AllPets.asset"), "petReferences")[0];
            GameObject petShop = Shop(typeof(PetShop), typeof(PetShopDisplay));
            var data = ScriptableObject.CreateInstance<ShopPetData>();
            CabinetKit.Set(data, "petReferencePrefab", dog.prefab);
            CabinetKit.Set(data, "cost", cost);
            CabinetKit.Set(petShop.GetComponent<PetShop>(), "petShopData", data);
            session.Start();
            GameObject[] placed = session.Load(petShop);
            PlayerController player = CabinetSeat.SpawnLocalPlayer(0);
            Assert.True(NetTest.Pump(() => player.HasRecievedSave()));
            CabinetSeat.Enter(placed[0], player);
            UIPlayerBasedShopPetAdoption screen = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedShopPetAdoption>(true);
            Assert.True(NetTest.Pump(() => screen.IsShowing()), string.Join("\n", session.errors));
            MenuPlayer.Press(CabinetKit.Get<Button>(screen, "buyButton"));
            return player;
        }

        /// <summary>A shop with its one seat and the display its customer sees, if it has one.</summary>
        internal static GameObject Shop(System.Type shop, System.Type display = null)
        {
            GameObject prefab = SessionKit.NetworkPrefab("Game/Prefabs/Shops/" + shop.Name + ".prefab", shop);
            PlayerSeat seat = CabinetKit.Child(prefab, "Seat", Vector3.zero).AddComponent<PlayerSeat>();
            CabinetKit.Set(CabinetKit.Get<object>(prefab.GetComponent<ActionEnterExitInteract>(), "seatAllocation"), "playerSeats", new[] { seat });
            if (display != null)
            {
                CabinetKit.Set(prefab.GetComponent(shop), display == typeof(TelephoneBoxVehicleDisplay) ? "vehicleDisplayPrefab" : "displayPrefab", EngineLoop.NewPrefab(display.Name, display).GetComponent(display));
            }
            return prefab;
        }
    }
}
