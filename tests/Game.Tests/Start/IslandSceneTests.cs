using System;
using System.Collections.Generic;
using System.IO;
using Game.Tests.Cabinets;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Start
{
    /// <summary>What the start's island holds: the tutorial, the minimap and the map, the day and the weather.</summary>
    public class IslandSceneTests
    {
        [Fact]
        public void TheTutorialAcceptedForANewWorldIsPlayedThroughAndFoundDoneAfterAReload() => Isolated.Run(typeof(IslandSceneTests), nameof(Tutorial));

        private static void Tutorial()
        {
            string data = Path.Combine(Path.GetTempPath(), "tutorial-" + Guid.NewGuid().ToString("N"));
            List<string> errors = MenuPlayer.Boot(data);
            MenuPlayer.Press("MainMenu-Canvas/MainMenu/Content/Play");
            MenuPlayer.Press("World-Canvas/Solo");
            MenuPlayer.PickWorldAndPlayer();
            UIGenericPrompt prompt = CabinetKit.Get<UIGenericPrompt>(UIPromptsCanvas.Instance, "genericPrompt");
            Assert.True(EngineLoop.RunUntil(() => prompt.IsShowing(), 60), "no tutorial prompt");
            MenuPlayer.Press(CabinetKit.Get<List<GameObject>>(prompt, "buttons")[0].GetComponent<Button>());

            PlayerController player = MenuPlayer.IslandPlayer(errors);
            Assert.Equal(Program.WobblyIslandScene, SceneManager.GetActiveScene().path);
            PlayerCharacter character = player.GetPlayerCharacter();
            Rewired.Player input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
            var tutorial = new TutorialPlayer(player, errors);

            // Knocked over, the player reads on, gets up, looks around and walks.
            tutorial.ReadTo(2);
            Hold(input, "Jump", () => character.GetRagdollController().IsActiveRagdoll());
            tutorial.ReadTo(3);
            Hold(input, "LookDeltaX", () => tutorial.ShowsLine(4), 1f);
            tutorial.ReadTo(4);
            Hold(input, "Horizontal", () => tutorial.ShowsLine(5), 1f);

            // The player talks to the jelly man, who offers his job; the player accepts it once it is explained.
            tutorial.ReadTo(8);
            MenuPlayer.Interact(player, UnityEngine.Object.FindObjectOfType<JobDispensorActionInteract>());
            tutorial.ReadTo(12);
            MenuPlayer.Press(CabinetKit.Get<Button>(player.GetPlayerControllerUI().GetActiveJobInfo(), "acceptJobButton"));
            tutorial.ReadTo(14);
            var job = (DeliveryJobMission)player.GetPlayerControllerEmployment().GetActiveJob();

            // Into the mall, to the jelly, which the player picks up and puts in the van's boot.
            tutorial.Enter("insideMallTrigger", character.GetPlayerBody().GetComponent<Collider>());
            tutorial.ReadTo(15);
            HawkNetworking.HawkNetworkBehaviour jelly = job.GetFirstDeliveryObjectInstance();
            character.SetPlayerPositionAndRotation(jelly.transform.position + Vector3.back, Quaternion.identity);
            tutorial.ReadTo(18);
            character.GetPlayerBody().GetLeftHand().ForceGrab(jelly.gameObject, null, true);
            // The van comes, and the view turns to it.
            tutorial.ReadUntil(19);
            PlayerVehicle van = UnityEngine.Object.FindObjectOfType<PlayerVehicleRoad>();
            Assert.True(EngineLoop.RunUntil(() => LooksAt(player, van.transform.position), 60), "the view is not on the van");
            tutorial.ReadTo(21);
            GameObject bootButton = van.GetComponentInChildren<TouchInteractButton>().gameObject;
            character.GetPlayerBody().GetRightHand().ForceGrab(bootButton, null, true);
            tutorial.ReadTo(22);
            tutorial.Enter("vehicleBootTrigger", jelly.GetComponent<Collider>());
            tutorial.ReadTo(23);
            // The button takes a press again two seconds after the last.
            EngineLoop.Run(120);
            character.GetPlayerBody().GetRightHand().ForceGrab(bootButton, null, true);

            // The player gets in the van and drives to the delivery point, gets out and delivers the jelly: paid, and rewarded the jelly hat.
            tutorial.ReadTo(25);
            CabinetSeat.Enter(van.gameObject, player);
            // The view turns to the delivery point, which the minimap shows.
            tutorial.ReadUntil(27);
            Vector3 deliveryPoint = job.GetDeliveryEndpointTrigger().transform.position;
            Assert.True(EngineLoop.RunUntil(() => LooksAt(player, deliveryPoint) && MinimapShows(player, deliveryPoint, MinimapCategory.ActiveJob), 60), "the view or the minimap is not on the delivery point");
            tutorial.ReadTo(27);
            // At the wheel, the van's controls: a row for each, its text and its input's glyph.
            UIMissionControlsText[] rows = player.GetPlayerBasedUI().GetUIMissionCanvas().GetComponentsInChildren<UIMissionControlsText>();
            Assert.Equal(new[] { "Forward", "Backward", "Steer left", "Steer right", "Handbrake", "Horn", "Get out" }, Array.ConvertAll(rows, x => CabinetKit.Get<TMPro.TextMeshProUGUI>(x, "inputText").text));
            Sprite exitGlyph = CabinetKit.Get<Image>(rows[6], "inputImage").sprite;
            Assert.True(exitGlyph && exitGlyph == InputGlyphs.GetGlyph(input, "ActionEnterExitInteract"));
            CabinetSeat.Exit(van.gameObject, player);
            character.GetPlayerBody().GetLeftHand().ForceGrab(jelly.gameObject, null, true);
            job.GetDeliveryEndpointTrigger().gameObject.SendMessage("OnTriggerEnter", jelly.GetComponent<Collider>());
            tutorial.ReadTo(33);

            // The money bag paid goes into the ATM; the jelly hat is put on at the wardrobe, then the player goes outside.
            MoneyBag bag = UnityEngine.Object.FindObjectOfType<MoneyBag>();
            character.GetPlayerBody().GetRightHand().ForceGrab(bag.gameObject, null, true);
            UnityEngine.Object.FindObjectOfType<Bank>().GetComponentInChildren<ColliderTriggerEvent>().gameObject.SendMessage("OnTriggerEnter", bag.GetComponent<Collider>());
            tutorial.ReadTo(36);
            UIPlayerBasedGameplayWardrobeCanvas wardrobe = PlayerUITests.EnterWardrobe(player);
            UIClothingIcon jellyHat = Array.Find(wardrobe.GetComponentsInChildren<UIClothingIcon>(), x => CabinetKit.Get<ClothingAssetReference>(x, "clothingPiecePrefab").clothingGuidStr == CabinetKit.Get<ClothingPiece>(tutorial.mission, "jellyHat").GetGUIDString());
            MenuPlayer.Press(CabinetKit.Get<Button>(jellyHat, "button"));
            MenuPlayer.Press(wardrobe.transform.Find("applyButton").GetComponent<Button>());
            tutorial.Enter("outSideTrigger", character.GetPlayerBody().GetComponent<Collider>());

            // The tour of the map, which shows the job giver, to the prompt that the tutorial is complete.
            tutorial.ReadUntil(40);
            Vector3 jobGiver = UnityEngine.Object.FindObjectOfType<GenericJobDispensor>().transform.position;
            Assert.True(EngineLoop.RunUntil(() => MinimapShows(player, jobGiver, MinimapCategory.Jobs), 60), "the minimap does not show the job giver");
            tutorial.ReadTo(48);
            Assert.True(EngineLoop.RunUntil(() => prompt.IsShowing(), 600), "no tutorial-complete prompt: " + string.Join(" | ", errors));
            Assert.Equal("Tutorial complete", CabinetKit.Get<TMPro.TextMeshProUGUI>(prompt, "titleText").text);
            MenuPlayer.Press(CabinetKit.Get<List<GameObject>>(prompt, "buttons")[0].GetComponent<Button>());
            Assert.True(UnitySingleton<GameInstance>.Instance.IsTutorialCompleted());
            Assert.True(errors.Count == 0, string.Join("\n", errors));

            // After a while, the player exits and plays the world again: the tutorial is done.
            MenuPlayer.ExitToMenu(player);
            MenuPlayer.Press("MainMenu-Canvas/MainMenu/Content/Play");
            MenuPlayer.Press("World-Canvas/Solo");
            MenuPlayer.PickWorldAndPlayer();
            MenuPlayer.IslandPlayer(errors);
            Assert.False(prompt.IsShowing());
            Assert.True(UnitySingleton<GameInstance>.Instance.IsTutorialCompleted());
            Assert.Null(UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(Guid.Parse(Program.TutorialMissionId)));
            Assert.True(errors.Count == 0, string.Join("\n", errors));
            Directory.Delete(data, true);
        }

        /// <summary>The player holds a button (or an axis at the value) until the condition holds, and lets go.</summary>
        private static void Hold(Rewired.Player input, string action, Func<bool> until, float axis = 0f)
        {
            if (axis == 0f)
                input.SetButtonStandIn(action, true);
            else
                input.SetAxisStandIn(action, axis);
            bool held = EngineLoop.RunUntil(until, 1200);
            input.SetButtonStandIn(action, false);
            input.SetAxisStandIn(action, 0f);
            Assert.True(held, action + " did not do it");
        }

        /// <summary>Whether the player's view looks at the place.</summary>
        private static bool LooksAt(PlayerController player, Vector3 place)
        {
            Transform view = player.GetGameplayCamera().transform;
            return Vector3.Angle(view.forward, place - view.position) < 1f;
        }

        /// <summary>Whether the minimap's renderer holds an icon of the category at the place, with its picture, and shows the category to the player.</summary>
        private static bool MinimapShows(PlayerController player, Vector3 place, MinimapCategory category)
        {
            MinimapIconRenderer renderer = UnitySingleton<MinimapIconRenderer>.Instance;
            return renderer.IsShowingCategory(player, category) && CabinetKit.Get<List<MinimapIconData>>(renderer, "iconDatas").Exists(x => x.position == place && x.category == category && x.texture);
        }

        /// <summary>The tutorial a player plays: its dialog, read on with the submit button, and its places.</summary>
        private sealed class TutorialPlayer
        {
            public readonly WorldMissionWobblyIslandTutorial mission;
            private readonly UIPlayerBasedMissionCanvas canvas;
            private readonly TMPro.TextMeshProUGUI text;
            private readonly Rewired.Player input;
            private readonly List<string> errors;

            public TutorialPlayer(PlayerController player, List<string> errors)
            {
                mission = (WorldMissionWobblyIslandTutorial)UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(Guid.Parse(Program.TutorialMissionId));
                canvas = player.GetPlayerBasedUI().GetUIMissionCanvas();
                text = CabinetKit.Get<TMPro.TextMeshProUGUI>(CabinetKit.Get<UIPlayerBasedMissionDialog>(canvas, "missionDialog"), "dialogText");
                input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
                this.errors = errors;
            }

            public bool ShowsLine(int line) => canvas.IsShowingDialog() && text.text == "Tutorial, " + line + " of " + Program.TutorialDialogLines + ".";

            /// <summary>The player reads the dialog on, pressing submit while it shows, until its line has been read and the dialog closes.</summary>
            public void ReadTo(int line)
            {
                bool read = false;
                for (int i = 0; i < 3000 && !(read && !canvas.IsShowingDialog()); i++)
                {
                    read |= ShowsLine(line);
                    if (canvas.IsShowingDialog())
                        MenuPlayer.Tap(input, "UISubmit");
                    else
                        EngineLoop.Step();
                }
                Assert.True(read && !canvas.IsShowingDialog(), "the tutorial's dialog did not reach line " + line + ", at '" + (canvas.IsShowingDialog() ? text.text : "") + "' after '" + text.text + "': " + string.Join(" | ", errors));
            }

            /// <summary>The player reads the dialog on until it shows the line.</summary>
            public void ReadUntil(int line)
            {
                for (int i = 0; i < 3000 && !ShowsLine(line); i++)
                {
                    if (canvas.IsShowingDialog())
                        MenuPlayer.Tap(input, "UISubmit");
                    else
                        EngineLoop.Step();
                }
                Assert.True(ShowsLine(line), "the tutorial's dialog did not show line " + line + ", at '" + text.text + "': " + string.Join(" | ", errors));
            }

            /// <summary>The collider enters one of the tutorial's triggers, a while after the dialog closed.</summary>
            public void Enter(string trigger, Collider collider)
            {
                EngineLoop.Run(60);
                CabinetKit.Get<ColliderTriggerEvent>(mission, trigger).gameObject.SendMessage("OnTriggerEnter", collider);
            }
        }

        [Fact]
        public void TheIslandMakesThePlayersMinimapCameraAndThePauseMenuOpensTheMap() => Isolated.Run(typeof(IslandSceneTests), nameof(MinimapAndMap));

        private static void MinimapAndMap()
        {
            string data = Path.Combine(Path.GetTempPath(), "island-scene-" + Guid.NewGuid().ToString("N"));
            List<string> errors = MenuPlayer.Boot(data);
            PlayerController controller = MenuPlayer.PlaySolo(errors);
            Assert.True(EngineLoop.RunUntil(() => controller.GetMinimapCamera(), 60), "no minimap camera");

            MenuPlayer.Tap(controller.GetPlayerControllerInputManager().GetRewiredPlayer(), "UIPause");
            MenuPlayer.Press(UnitySingleton<UIPauseMenuCanvas>.Instance.transform.Find("Map").GetComponent<Button>());

            Assert.True(controller.GetPlayerBasedUI().GetMapCanvas().IsShowing());
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<MapCamera>());
            Assert.False(controller.GetMinimapCamera().gameObject.activeSelf);
            Assert.True(errors.Count == 0, string.Join("\n", errors));
            Directory.Delete(data, true);
        }

        [Fact]
        public void AnHourPassesOnTheIslandAndItsWeatherMachineSetsTheRain() => Isolated.Run(typeof(IslandSceneTests), nameof(HourAndWeather));

        private static void HourAndWeather()
        {
            List<string> errors = OnTheIsland(out PlayerController controller, out string data);

            // A game hour is 15 degrees of the day, 100 s at the cycle's speed.
            float time = DayNightCycle.Instance.GetTimeOfDay();
            EngineLoop.Run(100 * 60 + 2);
            Assert.InRange(DayNightCycle.Instance.GetTimeOfDay() - time, 14.9f, 15.1f);

            // The weather machine: its seat and its screen with a button for each of the island's weathers.
            GameObject machine = SessionKit.NetworkPrefab("Game/Prefabs/World/WeatherMachine.prefab", typeof(WeatherMachine), typeof(ActionEnterExitInteract), typeof(MissionCommonComponentRequirement));
            PlayerSeat seat = CabinetKit.Child(machine, "Seat", Vector3.zero).AddComponent<PlayerSeat>();
            CabinetKit.Set(CabinetKit.Get<object>(machine.GetComponent<ActionEnterExitInteract>(), "seatAllocation"), "playerSeats", new[] { seat });
            CabinetKit.Set(machine.GetComponent<WeatherMachine>(), "actionInteract", machine.GetComponent<ActionEnterExitInteract>());
            // Free to use: its requirement holds no check.
            CabinetKit.Set(machine.GetComponent<WeatherMachine>(), "freeGoRequirment", machine.GetComponent<MissionCommonComponentRequirement>());
            GameObject screen = EngineLoop.NewPrefab("WeatherMachine-Canvas", typeof(RectTransform), typeof(UIWeatherMachine));
            CabinetKit.Set(screen.GetComponent<UIWeatherMachine>(), "weatherButtons", new[] { CabinetKit.Child(screen, "Clear", Vector3.zero).AddComponent<Button>(), CabinetKit.Child(screen, "Rain", Vector3.zero).AddComponent<Button>() });
            UnityEngine.AddressableAssets.Addressables.Register("6a1f0c2e-5b7d-4e3a-9c8b-1d2e3f4a5b6c", screen);
            CabinetKit.Set(machine.GetComponent<WeatherMachine>(), "weatherUIPrefab", new UnityEngine.AddressableAssets.AssetReference("6a1f0c2e-5b7d-4e3a-9c8b-1d2e3f4a5b6c"));
            GameObject placed = CabinetSeat.Place(machine);

            CabinetSeat.Enter(placed, controller);
            UIWeatherMachine ui = null;
            Assert.True(EngineLoop.RunUntil(() => (ui = UnityEngine.Object.FindObjectOfType<UIWeatherMachine>()) && ui.IsShowing(), 60), "the machine showed no screen: " + string.Join(" | ", errors));
            MenuPlayer.Press(ui.transform.Find("Rain").GetComponent<Button>());

            WeatherSystem weather = UnitySingleton<WeatherSystem>.Instance;
            Assert.True(EngineLoop.RunUntil(() => weather.GetCurrentWeatherData() == weather.GetWeatherDataByIndex(1), 600), "the weather is " + weather.GetCurrentWeatherData()?.data.name);
            Assert.True(errors.Count == 0, string.Join("\n", errors));
            Directory.Delete(data, true);
        }

        /// <summary>Hosts from the main menu without the tutorial; returns the errors logged from the boot on.</summary>
        private static List<string> OnTheIsland(out PlayerController controller, out string data)
        {
            data = Path.Combine(Path.GetTempPath(), "island-scene-" + Guid.NewGuid().ToString("N"));
            List<string> errors = MenuPlayer.Boot(data);
            MenuPlayer.Press("MainMenu-Canvas/MainMenu/Content/Play");
            MenuPlayer.Press("World-Canvas/Host");
            MenuPlayer.PickWorldAndPlayer();
            MenuPlayer.DeclineTutorial();
            controller = MenuPlayer.IslandPlayer(errors);
            return errors;
        }
    }
}
