using Game.Tests.Networking;
using ModWobblyLife;
using UnityEngine;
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
        private const string SandboxScene = Program.SandboxSceneAddress + ".unity";

        [Fact]
        public void PlayAgainGoesThroughTheLobbyAndRelaunchesTheMode()
        {
            Isolated.Run(typeof(PlayAgainTests), nameof(PlayAgainGoesThroughTheLobbyAndRelaunchesTheModeBody));
        }

        private static void PlayAgainGoesThroughTheLobbyAndRelaunchesTheModeBody()
        {
            var session = new HostSession();
            int launches = 0;
            SceneManager.sceneLoaded += (scene, mode) => launches += scene.path == SandboxScene ? 1 : 0;
            session.Start();
            UnitySingleton<GameInstance>.Instance.Load(LoadScene.Arcade_Lobby);
            Assert.True(NetTest.Pump(() => Object.FindObjectOfType<ArcadeLobbyPlayerController>()), string.Join("\n", session.errors));

            // The lobby's machine picks the sandbox, the start's first official mode, and the lobby's countdown starts it.
            ArcadeLobbyInfoInstance lobby = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance();
            lobby.ServerSetArcadeMode(ArcadeMode.Lobby, null, 0, 0);
            lobby.ServerSetArcadeMode(ArcadeMode.Game);
            Assert.True(NetTest.Pump(() => launches == 1 && SceneManager.GetActiveScene().path == SandboxScene), string.Join("\n", session.errors));

            // The mode ends and asks the host, who chooses to play again.
            ModInstance.Instance.ServerPlayAgainOrReturnToLobby();
            Assert.True(NetTest.Pump(() => SessionKit.PromptButtons().Count == 2 && SessionKit.PromptButtons()[0].GetComponent<Button>().interactable));
            SessionKit.PromptButtons()[0].GetComponent<Button>().onClick.Invoke();

            Assert.True(NetTest.Pump(() => launches == 2 && SceneManager.GetActiveScene().path == SandboxScene, 10000), "active scene " + SceneManager.GetActiveScene().path + "; " + string.Join("\n", session.errors));
            Assert.Equal(ArcadeMode.Game, lobby.GetArcadeMode());
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
        }
    }
}
