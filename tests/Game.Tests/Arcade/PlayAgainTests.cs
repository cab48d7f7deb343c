using Game.Tests.Cabinets;
using Game.Tests.Networking;
using ModWobblyLife;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Arcade
{
    /// <summary>
    /// The end of an official arcade mode: the host is asked whether to play again or to return
    /// to the lobby.
    /// </summary>
    public class PlayAgainTests
    {
        private const string ModeAddress = "Arcade/TestMode/Scenes/TestMode";

        [Fact]
        public void PlayAgainGoesThroughTheLobbyAndRelaunchesTheMode()
        {
            Isolated.Run(typeof(PlayAgainTests), nameof(PlayAgainGoesThroughTheLobbyAndRelaunchesTheModeBody));
        }

        private static void PlayAgainGoesThroughTheLobbyAndRelaunchesTheModeBody()
        {
            var session = new HostSession();
            // The official modes: one mode of one map.
            var map = new ArcadeOfficalModeSceneData();
            CabinetKit.Set(map, "sceneAddress", ModeAddress);
            var mode = ScriptableObject.CreateInstance<ArcadeOfficalModeData>();
            CabinetKit.Set(mode, "titleLoc", new LocalizedString("Arcade", "TestMode"));
            CabinetKit.Set(mode, "description", new LocalizedString("Arcade", "TestMode_Description"));
            CabinetKit.Set(mode, "sceneDatas", new[] { map });
            var modes = ScriptableObject.CreateInstance<AllArcadeOfficalModesData>();
            CabinetKit.Set(modes, "modeDatas", new[] { mode });
            Addressables.Register("Arcade/ArcadeLobby/ScriptableObject/AllArcadeOfficalModeData.asset", modes);
            // The lobby, with its lobby screen; the mode's map.
            SceneManager.RegisterScene("Arcade/ArcadeLobby/Scenes/ArcadeLobby.unity", scene =>
            {
                var lobbyScreen = new GameObject("ArcadeLobby");
                lobbyScreen.SetActive(false);
                lobbyScreen.AddComponent<ArcadeLobby>();
                SceneManager.WakeSceneObjects(lobbyScreen);
            });
            int launches = 0;
            SceneManager.RegisterScene(ModeAddress + ".unity", scene => launches++);
            session.Start();
            UnitySingleton<GameInstance>.Instance.Load(LoadScene.Arcade_Lobby);
            Assert.True(NetTest.Pump(() => Object.FindObjectOfType<ArcadeLobby>()), string.Join("\n", session.errors));

            // The lobby's machine picks the mode and the lobby's countdown starts it.
            ArcadeLobbyInfoInstance lobby = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance();
            lobby.ServerSetArcadeMode(ArcadeMode.Lobby, null, 0, 0);
            lobby.ServerSetArcadeMode(ArcadeMode.Game);
            Assert.True(NetTest.Pump(() => launches == 1 && SceneManager.GetActiveScene().name == "TestMode"), string.Join("\n", session.errors));

            // The mode ends and asks the host, who chooses to play again.
            ModInstance.Instance.ServerPlayAgainOrReturnToLobby();
            Assert.True(NetTest.Pump(() => SessionKit.PromptButtons().Count == 2 && SessionKit.PromptButtons()[0].GetComponent<Button>().interactable));
            SessionKit.PromptButtons()[0].GetComponent<Button>().onClick.Invoke();

            Assert.True(NetTest.Pump(() => launches == 2 && SceneManager.GetActiveScene().name == "TestMode", 10000), "active scene " + SceneManager.GetActiveScene().name);
            Assert.Equal(ArcadeMode.Game, lobby.GetArcadeMode());
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
        }
    }
}
