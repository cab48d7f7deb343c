using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using Game.Tests.Start;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Arcade
{
    public class ArcadeLobbyTests
    {
        // The machine's canvas, referenced by its asset's GUID.
        private const string MachineCanvasGuid = "7d1e4b6a-3c2f-4e58-9a0b-5f6c7d8e9f01";

        [Fact]
        public void HostingTheLobbyPickingTheSandboxAndLaunchingItRunsTheSandbox() => Isolated.Run(typeof(ArcadeLobbyTests), nameof(SandboxFromTheLobby));

        private static void SandboxFromTheLobby()
        {
            string data = Path.Combine(Path.GetTempPath(), "arcade-flow-" + Guid.NewGuid().ToString("N"));
            List<string> errors = MenuPlayer.Boot(data);
            // The lobby as its scene holds it, with the places this job uses: the sandbox's mode
            // machine, the ready plate and the lobby's large screen.
            SceneManager.RegisterScene(Program.ArcadeLobbyScene, scene => SceneManager.WakeSceneObjects(Program.ArcadeLobby().Concat(LobbyPlaces()).ToArray()));

            MenuPlayer.Press("MainMenu-Canvas/MainMenu/Content/Arcade");
            MenuPlayer.Press("Arcade-Canvas/Host");
            MenuPlayer.PickWorldAndPlayer();
            MenuPlayer.DeclineTutorial();

            ArcadeLobbyPlayerController controller = null;
            Assert.True(NetTest.Pump(() => (controller = UnityEngine.Object.FindObjectOfType<ArcadeLobbyPlayerController>()) && controller.GetPlayerCharacter() && controller.GetPlayerBasedUI(), 10000), "no player in the lobby: " + string.Join(" | ", errors));
            Assert.Equal(Program.ArcadeLobbyScene, SceneManager.GetActiveScene().path);

            // The player walks up to the sandbox's machine and accepts its mode.
            OfficalModeArcadeMachine machine = UnityEngine.Object.FindObjectOfType<OfficalModeArcadeMachine>();
            ActionEnterExitInteract seat = machine.GetComponent<ActionEnterExitInteract>();
            Assert.True(EngineLoop.RunUntil(() => seat.IsAvaliableToEnter(controller), 120));
            seat.RequestEnter(controller);
            UIPlayerBasedOfficalModeArcadeMachineCanvas canvas = null;
            Assert.True(EngineLoop.RunUntil(() => (canvas = UnityEngine.Object.FindObjectOfType<UIPlayerBasedOfficalModeArcadeMachineCanvas>()) && canvas.IsShowing(), 120), "the machine showed no mode");
            MenuPlayer.Press(CabinetKit.Get<Button>(canvas, "acceptButton"));
            Assert.True(EngineLoop.RunUntil(() => ArcadeInstance.Instance.GetLobbyInstance().IsValidOfficalMode(), 60));

            // The player stands on the ready plate; the countdown launches the mode.
            PlayerStandButton plate = UnityEngine.Object.FindObjectOfType<PlayerStandButton>();
            plate.GetComponentInChildren<WobblyPlayerCharacterTrigger>().gameObject.SendMessage("OnTriggerEnter", controller.GetPlayerCharacter().GetPlayerBody().GetComponent<Collider>());

            Assert.True(NetTest.Pump(() => SceneManager.GetActiveScene().path == Program.SandboxSceneAddress + ".unity" && UnityEngine.Object.FindObjectOfType<ModdablePlayerController>() && UnityEngine.Object.FindObjectOfType<SandboxManager>(), 15000), "the sandbox did not start: " + string.Join(" | ", errors));
            Assert.Equal(ArcadeMode.Game, ArcadeInstance.Instance.GetLobbyInstance().GetArcadeMode());
            Assert.True(UnityEngine.Object.FindObjectOfType<ModdablePlayerController>().IsLocal());
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<SandboxGamemode>());
            Assert.True(errors.Count == 0, string.Join("\n", errors));

            Directory.Delete(data, true);
        }

        /// <summary>
        /// The lobby's mode machine for the sandbox (its seat, and the canvas it shows the player
        /// with the accept button), and the lobby with its large screen and the ready plate.
        /// </summary>
        private static IEnumerable<GameObject> LobbyPlaces()
        {
            var roots = new List<GameObject>();
            GameObject Root(string name, params Type[] components)
            {
                var go = new GameObject(name);
                go.SetActive(false);
                foreach (Type type in components)
                {
                    go.AddComponent(type);
                }
                roots.Add(go);
                return go;
            }

            GameObject canvasPrefab = EngineLoop.NewPrefab("OfficalModeArcadeMachine-Canvas", typeof(RectTransform), typeof(UIPlayerBasedOfficalModeArcadeMachineCanvas));
            CabinetKit.Set(canvasPrefab.GetComponent<UIPlayerBasedOfficalModeArcadeMachineCanvas>(), "acceptButton", CabinetKit.Child(canvasPrefab, "Accept", Vector3.zero).AddComponent<Button>());
            Addressables.Register(MachineCanvasGuid, canvasPrefab);

            GameObject machine = Root("SandboxMachine", typeof(OfficalModeArcadeMachine));
            object allocation = CabinetKit.Get<object>(machine.GetComponent<ActionEnterExitInteract>(), "seatAllocation");
            CabinetKit.Set(allocation, "playerSeats", new[] { CabinetKit.Child(machine, "Seat", Vector3.zero).AddComponent<PlayerSeat>() });
            CabinetKit.Set(machine.GetComponent<OfficalModeArcadeMachine>(), "modeData", UnitySingleton<PersistentContentManager>.Instance.GetAllArcadeOfficalModesData().GetArcadeModeAtIndex(0));
            CabinetKit.Set(machine.GetComponent<OfficalModeArcadeMachine>(), "officalModeCanvasPrefab", new AssetReference(MachineCanvasGuid));

            GameObject plate = Root("ReadyPlate", typeof(PlayerStandButton));
            GameObject area = CabinetKit.Child(plate, "Area", Vector3.zero);
            area.AddComponent<BoxCollider>().isTrigger = true;
            CabinetKit.Set(plate.GetComponent<PlayerStandButton>(), "characterTrigger", area.AddComponent<WobblyPlayerCharacterTrigger>());
            CabinetKit.Set(Root("ReadySystem", typeof(LobbyReadySystem)).GetComponent<LobbyReadySystem>(), "standButtons", new[] { plate.GetComponent<PlayerStandButton>() });

            return roots;
        }
    }
}
