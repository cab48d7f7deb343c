using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartBootsToTheMainMenuWithServicesUpAndSettingsRead() => Game.Tests.Isolated.Run(typeof(StartTests), nameof(BootsToTheMainMenu));

    // Runs in a load context of its own: the boot leaves game statics behind, as a real start of the game would.
    private static void BootsToTheMainMenu()
    {
        string data = Path.Combine(Path.GetTempPath(), "start-test-" + Guid.NewGuid().ToString("N"));
        // A settings file from an earlier run, where the save manager keeps the signed-in user's settings.
        string settings = Path.Combine(data, "Save", Steamworks.SteamClient.LocalUserId.ToString(), "Settings");
        Directory.CreateDirectory(settings);
        File.WriteAllText(Path.Combine(settings, "Options.sav"), "{\"version\":2,\"MasterVolume\":0.25}");

        int frames = Program.Run(new[] { "--frames", "600", "--data", data });

        Assert.Equal(600, frames);
        Assert.True(GameInstance.InstanceExists);
        Assert.True(SaveGameManager.InstanceExists);
        Assert.True(WobblyNetworkManager.InstanceExists);
        Assert.True(UnitySingleton<PersistentContentManager>.Instance.IsLoaded());
        Assert.Equal(0.25f, SaveGameManager.Instance.GetOptionsData().MasterVolume);
        Assert.Equal("Game/Scenes/MainMenu.unity", SceneManager.GetActiveScene().path);

        Directory.Delete(data, true);
    }
}
