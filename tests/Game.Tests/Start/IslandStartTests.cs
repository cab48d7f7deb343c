/*
 * Boots the whole game in a load context of its own, plays offline from the main menu, answers No
 * to the tutorial and checks the island start. It checks the player's spawn on the free mode's
 * start point, the controller's parts, the tutorial counted as done and that no error was logged.
 * The game advances frame by frame through EngineLoop, so each wait is a frame count or a RunUntil
 * with a frame limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Game.Tests.Cabinets;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class IslandStartTests
{
    [Fact]
    public void PlayingOfflineWithoutTheTutorialSpawnsThePlayerOnTheIsland() => Game.Tests.Isolated.Run(typeof(IslandStartTests), nameof(PlaysOffline));

    // Runs in a load context of its own: the boot leaves game statics behind, as a real start of the game would.
    private static void PlaysOffline()
    {
        // A fresh folder for each run: the "N" format gives the Guid as 32 hex digits without
        // hyphens, so no earlier run's save is read.
        string data = Path.Combine(Path.GetTempPath(), "island-test-" + Guid.NewGuid().ToString("N"));
        // Capturing starts before the boot, so errors logged while the game starts also count.
        List<string> errors = CabinetKit.CaptureErrors();
        Program.Run(new[] { "--frames", "300", "--data", data });

        // Play offline from the main menu; the game asks whether to play the tutorial.
        GameInstance.Instance.Play(false, LoadScene.WobblyIsland, WobblyNetworkFilter.Game);
        UIGenericPrompt prompt = CabinetKit.Get<UIGenericPrompt>(UIPromptsCanvas.Instance, "genericPrompt");
        Assert.True(prompt.IsShowing());
        // The prompt's buttons take clicks after 0.3 s; the player answers No.
        EngineLoop.Run(30);
        CabinetKit.Get<List<GameObject>>(prompt, "buttons")[1].GetComponent<Button>().onClick.Invoke();

        PlayerCharacter character = null;
        // The lambda assigns character as it polls, so the character found is kept for the checks
        // below; Unity's object test stays false until every link of the chain exists, for up to
        // 1200 frames.
        Assert.True(EngineLoop.RunUntil(() => (character = UnityEngine.Object.FindObjectOfType<PlayerCharacter>()) && character.GetPlayerController() && character.GetPlayerController().GetPlayerBasedUI(), 1200));
        EngineLoop.Run(60);

        // Answering No still leaves the tutorial mission marked as completed in the save.
        Assert.True(SaveGameManager.Instance.GetSaveMissionData().IsCompleted(Guid.Parse(Program.TutorialMissionId)));
        PlayerController controller = character.GetPlayerController();
        Assert.True(controller.IsLocal());
        Assert.True(controller.GetPlayerControllerEmployment().CanWork());
        Assert.NotNull(controller.GetPlayerControllerInteractor());
        Assert.NotNull(controller.GetPlayerControllerPet());
        PlayerCharacterSpawnPoint start = CabinetKit.Get<PlayerCharacterSpawnPoint>(UnityEngine.Object.FindObjectOfType<FreemodeGamemode>(), "playerStartSpawnPoint");
        Assert.True(Vector3.Distance(start.GetSpawnTransform().position, character.GetCenterFeetPosition()) < 0.001f);
        PlayerBody body = character.GetPlayerBody();
        Assert.NotNull(body.GetLeftHand());
        Assert.NotNull(body.GetRightHand());
        Assert.NotNull(body.GetHead());
        Assert.NotNull(character.GetPlayerCharacterAnimController());
        Assert.Equal(Program.WobblyIslandScene, SceneManager.GetActiveScene().path);
        Assert.Empty(errors);

        Directory.Delete(data, true);
    }
}
