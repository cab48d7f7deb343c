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
        public void TheTutorialAcceptedFromTheMainMenuPlaysItsCutsceneAndCompletes() => Isolated.Run(typeof(IslandSceneTests), nameof(Tutorial));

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

            // The intro plays its cutscene, with no character until it ends.
            UIMissionCutscenePages cutscene = null;
            Assert.True(EngineLoop.RunUntil(() => (cutscene = UnityEngine.Object.FindObjectOfType<UIMissionCutscenePages>()) && cutscene.IsShowing(), 1200), "no cutscene: " + string.Join(" | ", errors));
            Assert.Equal(Program.WobblyIslandScene, SceneManager.GetActiveScene().path);
            Assert.Null(UnityEngine.Object.FindObjectOfType<PlayerCharacter>());

            // The player reads the page and goes on.
            EngineLoop.Run(60);
            Rewired.Player player = UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController().GetPlayerControllerInputManager().GetRewiredPlayer();
            player.SetButtonStandIn("UISubmit", true);
            EngineLoop.Run(2);
            player.SetButtonStandIn("UISubmit", false);

            Assert.True(EngineLoop.RunUntil(() => UnityEngine.Object.FindObjectOfType<PlayerCharacter>(), 600), "no player after the cutscene: " + string.Join(" | ", errors));
            Assert.True(SaveGameManager.Instance.GetSaveMissionData().IsCompleted(Guid.Parse(Program.TutorialMissionId)));
            Assert.True(UnitySingleton<GameInstance>.Instance.IsTutorialCompleted());
            Assert.True(errors.Count == 0, string.Join("\n", errors));
            Directory.Delete(data, true);
        }

        [Fact]
        public void TheIslandMakesThePlayersMinimapCameraAndThePauseMenuOpensTheMap() => Isolated.Run(typeof(IslandSceneTests), nameof(MinimapAndMap));

        private static void MinimapAndMap()
        {
            string data = Path.Combine(Path.GetTempPath(), "island-scene-" + Guid.NewGuid().ToString("N"));
            List<string> errors = MenuPlayer.Boot(data);
            PlayerController controller = MenuPlayer.PlaySolo(errors);
            Assert.True(EngineLoop.RunUntil(() => controller.GetMinimapCamera(), 60), "no minimap camera");

            Rewired.Player player = controller.GetPlayerControllerInputManager().GetRewiredPlayer();
            player.SetButtonStandIn("UIPause", true);
            EngineLoop.Run(2);
            player.SetButtonStandIn("UIPause", false);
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
