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
    /// <summary>What the start's island holds: the tutorial, the minimap and the map.</summary>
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
    }
}
