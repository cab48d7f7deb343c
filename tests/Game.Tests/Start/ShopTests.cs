using System.Collections.Generic;
using System.Linq;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Start
{
    /// <summary>The start's vehicles and pets in the island's shops, bought as a player buys them, and the car coloured at the colour shop.</summary>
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
            (PlayerController player, PlayerVehicleRoad driven, _) = OwnCar(session);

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
        public void TheOwnCarIsColouredByPadAtTheColourShopOnceThePlayerCanPay()
        {
            Isolated.Run(typeof(ShopTests), nameof(ColourBody));
        }

        private static void ColourBody()
        {
            var session = new HostSession();

            // The colour shop as its chunk scene holds it: its triggers (the bay, before the shutter, at the shutter, around the
            // shop), the shutter, and the display it loads by address, with the pivot the car's copy stands on and its camera.
            GameObject prefab = SessionKit.NetworkPrefab("Game/Prefabs/Shops/VehicleCustomizeShop.prefab", typeof(VehicleCustomizeShop));
            foreach ((string field, System.Type type) in new[] { ("vehicleTriggerEvent", typeof(VehicleTriggerEvent)), ("shutterDoorTrigger", typeof(VehicleTriggerEvent)), ("shutterSensorTrigger", typeof(VehicleTriggerEvent)), ("notificationTrigger", typeof(VehicleTriggerEventNetworked)) })
            {
                GameObject trigger = CabinetKit.Child(prefab, field, Vector3.zero);
                trigger.AddComponent<BoxCollider>().isTrigger = true;
                CabinetKit.Set(prefab.GetComponent<VehicleCustomizeShop>(), field, trigger.AddComponent(type));
            }
            CabinetKit.Set(prefab.GetComponent<VehicleCustomizeShop>(), "shutterDoor", CabinetKit.Child(prefab, "Shutter", Vector3.zero).AddComponent<ShutterDoor>());
            GameObject display = EngineLoop.NewPrefab("VehicleCustomizeShopDisplay", typeof(VehicleCustomizeShopDisplay));
            CabinetKit.Set(display.GetComponent<VehicleCustomizeShopDisplay>(), "vehiclePivotTransform", CabinetKit.Child(display, "Pivot", Vector3.zero).transform);
            CabinetKit.Set(display.GetComponent<VehicleCustomizeShopDisplay>(), "cameraFocus", CabinetKit.Child(display, "Camera", new Vector3(0f, 2f, 6f)).AddComponent<CameraFocusLookAt>());
            string displayId = System.Guid.NewGuid().ToString();
            Addressables.Register(displayId, display);
            CabinetKit.Set(prefab.GetComponent<VehicleCustomizeShop>(), "customizeShopDisplayPrefab", new AssetReference(displayId));
            (PlayerController player, PlayerVehicleRoad car, GameObject[] placed) = OwnCar(session, prefab, SessionKit.Registered<GameObject>("Game/Prefabs/Manager/RewardManager.prefab"));
            VehicleCustomizeShop shop = placed[0].GetComponent<VehicleCustomizeShop>();
            PlayerVehicleCustomizeColour paint = car.GetComponent<PlayerVehicleCustomizeColour>();
            Color before = paint.GetPrimaryColour();

            // The player, with a pad, drives the car through the shutter, which opens for it and closes behind it, into the bay:
            // the colour screen shows, starting on Buy.
            Rewired.Player input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
            input.controllers.SetLastActiveControllerStandIn(Rewired.ReInput.controllers.ConnectJoystickStandIn("Pad", System.Guid.NewGuid()));
            PlayerEventSystem own = player.GetPlayerBasedUI().GetPlayerEventSystem();
            void Drive(string trigger, string message) => CabinetKit.Get<VehicleTriggerEvent>(shop, trigger).gameObject.SendMessage(message, car.GetComponent<Collider>());
            Drive("notificationTrigger", "OnTriggerEnter");
            Drive("shutterDoorTrigger", "OnTriggerEnter");
            Assert.True(NetTest.Pump(() => CabinetKit.Get<ShutterDoor>(shop, "shutterDoor").IsOpen()), string.Join("\n", session.errors));
            Drive("vehicleTriggerEvent", "OnTriggerEnter");
            Drive("shutterDoorTrigger", "OnTriggerExit");
            UIPlayerBasedShopVehicleCustomizeCanvas screen = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedShopVehicleCustomizeCanvas>(true);
            Assert.True(NetTest.Pump(() => screen.IsShowing() && own.GetSelected() && own.GetSelected().name == "buyButton", 10000), string.Join("\n", session.errors));

            // The player goes down to the hue, saturation and value sliders and moves each, then back up to Buy.
            foreach ((string selectable, float move) in new[] { ("cancelButton", 0f), ("hueUISlider", 1f), ("saturationUISlider", 1f), ("valueUISlider", -1f) })
            {
                MenuPlayer.Push(input, "UIVertical", -1f);
                Assert.Equal(selectable, own.GetSelected().name);
                input.SetAxisStandIn("UIHorizontal", move);
                NetTest.PumpFrames(20);
                input.SetAxisStandIn("UIHorizontal", 0f);
            }
            Color picked = screen.GetHSVColour();
            for (int i = 0; i < 4; i++)
            {
                MenuPlayer.Push(input, "UIVertical", 1f);
            }
            Assert.Equal("buyButton", own.GetSelected().name);

            // With no money, Buy is refused with the not-enough-money prompt, which OK closes; the car keeps its colour.
            MenuPlayer.Submit(input, own);
            UIPlayerBasedPromptBasicPrompt prompt = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedPromptBasicPrompt>(true);
            Assert.True(prompt.IsShowing());
            Assert.Equal("Not enough money", CabinetKit.Get<TMPro.TextMeshProUGUI>(prompt, "titleText").text);
            MenuPlayer.Submit(input, own);
            Assert.False(prompt.IsShowing());
            NetTest.PumpFrames(10);
            Assert.Equal(before, paint.GetPrimaryColour());

            // Paid, the player buys the colour.
            UnitySingleton<RewardManager>.Instance.ServerReward(player, RewardType.Money, 80);
            Assert.Equal("buyButton", own.GetSelected().name);
            MenuPlayer.Submit(input, own);

            // The money is taken; the car, and its saved customize data, have the colour picked, darker than full brightness.
            Assert.True(NetTest.Pump(() => !screen.IsShowing() && paint.GetPrimaryColour() != before), string.Join("\n", session.errors));
            Assert.Equal(30, player.GetPlayerControllerEmployment().GetLocalMoney());
            Color.RGBToHSV(picked, out float hue, out float saturation, out float value);
            Assert.True(hue > 0f && saturation > 0f && value < 0.8f, "picked " + picked);
            Assert.Equal(picked, paint.GetPrimaryColour());
            Assert.Equal(picked, (Color)Assert.IsType<VehicleCustomizeColourData>(player.GetPlayerControllerUnlocker().GetVehicleCustomizeData(car)).primaryColor);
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

        /// <summary>
        /// The vehicle shop selling the start's car, the phone box bringing it and the given places; the player buys the car on
        /// the shop's screen and calls it at the phone box, seated in it. Returns the player, the car and the given places.
        /// </summary>
        private static (PlayerController, PlayerVehicleRoad, GameObject[]) OwnCar(HostSession session, params GameObject[] places)
        {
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
            GameObject[] placed = session.Load([vehicleShop, phoneBox, .. places]);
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
            return (player, driven, placed[2..]);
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
