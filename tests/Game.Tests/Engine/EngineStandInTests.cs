/*
 * Three tests of engine behaviour that the game's code depends on. The first runs in place: a
 * script that throws in Update runs alongside one that rotates, and the frames go on. The other
 * two run inside Isolated.Run, which is given the body's name. One wakes the game instance, waits
 * for its content to load, and clicks through the delete-save prompts. The other spawns a common
 * mission, sets one of its variables, refreshes the manager and reads the variable back from the
 * respawned mission. The shared EngineLoop and the captured error log link each test's steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Game.Tests.Cabinets;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Engine
{
    /// <summary>A script whose Update fails, as a broken script in the world would.</summary>
    [DefaultExecutionOrder(-1)]
    public class FaultyUpdate : MonoBehaviour
    {
        /// <summary>
        /// Execution order -1 runs this Update before default-order scripts, so each frame's
        /// exception comes before RotateAroundAxis gets its turn.
        /// </summary>
        private void Update()
        {
            throw new InvalidOperationException("faulty update");
        }
    }

    /// <summary>
    /// What the engine's serialiser, JsonUtility and frame loop do that the game's own code relies on:
    /// blank data assets with every serialisable field created, mission data saved through its
    /// serialisation callbacks, and one script's exception logged without stopping the frame.
    /// </summary>
    public class EngineStandInTests
    {
        /// <summary>
        /// NonPublic is included so that Program's registration methods are found by reflection
        /// even if they are private.
        /// </summary>
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// nameof keeps the body's name in step with the string that Isolated.Run is given.
        /// </summary>
        [Fact]
        public void TheDeleteSavePromptsReadTheirTextsAndTheirButtonsAnswer() => Isolated.Run(typeof(EngineStandInTests), nameof(DeleteSavePrompts));

        [Fact]
        public void CommonMissionVariableIsSavedAndLoadedBack() => Isolated.Run(typeof(EngineStandInTests), nameof(MissionVariableRoundTrip));

        [Fact]
        public void ScriptThrowingInUpdateIsLoggedAndTheFrameGoesOn()
        {
            // Because this test runs outside Isolated, the loop is reset at both its start and its
            // end.
            EngineLoop.Reset();
            List<string> errors = CabinetKit.CaptureErrors();
            new GameObject("Faulty").AddComponent<FaultyUpdate>();
            RotateAroundAxis turning = new GameObject("Turning").AddComponent<RotateAroundAxis>();

            // Two steps give two frames, which is why exactly two "faulty update" errors are
            // expected below.
            EngineLoop.Step();
            EngineLoop.Step();

            // The script after the faulty one ran in both frames, and each fault was logged.
            Assert.NotEqual(Quaternion.identity, turning.transform.rotation);
            Assert.Equal(2, errors.FindAll(e => e.Contains("faulty update")).Count);
            EngineLoop.Reset();
        }

        // The player deletes a save slot: the error data's prompt shows, "yes" leads on to the
        // second check, and "no" there closes it.
        private static void DeleteSavePrompts()
        {
            // A fresh folder under the temp path keeps the save data apart from other runs; it is
            // deleted at the end.
            string data = Path.Combine(Path.GetTempPath(), "engine-tests", Guid.NewGuid().ToString("N"));
            Application.SetPersistentDataPath(data);
            List<string> errors = CabinetKit.CaptureErrors();
            // The resources and addressables are registered before the game instance wakes, so it
            // can find them as it loads.
            typeof(Program).GetMethod("RegisterResources", Static).Invoke(null, null);
            typeof(Program).GetMethod("RegisterAddressables", Static).Invoke(null, null);
            var gameInstance = new GameObject("GameInstance");
            // The object is inactive while its component is added, and WakeSceneObjects then wakes
            // it the way a loaded scene would.
            gameInstance.SetActive(false);
            gameInstance.AddComponent<GameInstance>();
            SceneManager.WakeSceneObjects(gameInstance);
            // This allows up to 600 frames for the persistent content to finish loading.
            Assert.True(EngineLoop.RunUntil(() => UnitySingleton<PersistentContentManager>.Instance.IsLoaded(), 600));

            // A world's entry in the save list, with its delete button.
            var slot = new GameObject("SaveSlot");
            // The slot stays inactive until deleteButton is set, so the button is already wired
            // when the slot first runs.
            slot.SetActive(false);
            UISaveSlotButton slotButton = slot.AddComponent<UISaveSlotButton>();
            Button delete = CabinetKit.Child(slot, "Delete", Vector3.zero).AddComponent<Button>();
            CabinetKit.Set(slotButton, "deleteButton", delete);
            slot.SetActive(true);

            Click(delete.gameObject);
            UIGenericPrompt prompt = CabinetKit.Get<UIGenericPrompt>(UIPromptsCanvas.Instance, "genericPrompt");
            Assert.True(UIPromptsCanvas.Instance.IsShowingGeneric());
            Assert.Equal("Delete save", CabinetKit.Get<TextMeshProUGUI>(prompt, "titleText").text);
            Assert.Equal("Do you want to delete this save?", CabinetKit.Get<TextMeshProUGUI>(prompt, "descriptionText").text);
            Assert.Equal(new[] { "Yes", "No" }, PromptButtons(prompt).ConvertAll(x => x.GetComponentInChildren<TextMeshProUGUI>().text));

            // Frames run between the clicks so the prompt can finish showing before its buttons
            // are pressed.
            EngineLoop.Run(30);
            // Index 0 is "Yes" here, so this click moves on to the second check.
            Click(PromptButtons(prompt)[0]);
            EngineLoop.Run(30);
            Assert.True(UIPromptsCanvas.Instance.IsShowingGeneric());
            // The second check puts "No" first, so clicking index 0 next closes the prompt.
            Assert.Equal(new[] { "No", "Yes" }, PromptButtons(prompt).ConvertAll(x => x.GetComponentInChildren<TextMeshProUGUI>().text));

            Click(PromptButtons(prompt)[0]);
            EngineLoop.Step();
            Assert.False(UIPromptsCanvas.Instance.IsShowingGeneric());
            Assert.Empty(errors);
            EngineLoop.Reset();
            Directory.Delete(data, true);
        }

        private static List<GameObject> PromptButtons(UIGenericPrompt prompt)
        {
            return CabinetKit.Get<List<GameObject>>(prompt, "buttons");
        }

        private static void Click(GameObject target)
        {
            // The click is sent straight to the target's click handlers, so no raycast or screen
            // position is needed.
            ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        }

        // A common mission counts apples; the count is saved with the mission, and the mission
        // spawned again reads it back.
        private static void MissionVariableRoundTrip()
        {
            List<string> errors = CabinetSeat.BeginSession();
            // The same variable GUID links the requirement, the SetVariable call and the
            // GetVariable read.
            const string Apples = "6f1c1f3e-2c1b-4c55-9a43-0d6f2f1f7a10";
            Guid missionGuid = Guid.NewGuid();
            GameObject missionPrefab = EngineLoop.NewPrefab("AppleMission", typeof(WorldMissionCommon));
            // Setting the prefab's GUID lets GetActiveMission find the spawned mission by
            // missionGuid.
            CabinetKit.Set(missionPrefab.GetComponent<GUIDComponent>(), "guidString", missionGuid.ToString());
            var tenApples = new WorldMissionCommonRequirementData { variableGUIDStr = Apples, compareValue = 10, compare = CommonMissionCompareRequirement.GreaterThanEqualTo };
            CabinetKit.Set(missionPrefab.GetComponent<WorldMissionCommon>(), "missionRequirements", new[] { new WorldMissionCommonRequirements { subRequirements = new[] { tenApples } } });

            var managerObject = new GameObject("WorldMissionManager");
            // The manager stays inactive until its missions list is set, so it starts with the
            // apple mission.
            managerObject.SetActive(false);
            WorldMissionManager manager = managerObject.AddComponent<WorldMissionManager>();
            CabinetKit.Set(manager, "missions", new List<WorldMission> { missionPrefab.GetComponent<WorldMission>() });
            managerObject.SetActive(true);
            EngineLoop.Step();
            WorldMissionCommon mission = manager.GetActiveMission<WorldMissionCommon>(missionGuid);
            Assert.NotNull(mission);

            mission.SetVariable(Apples, 2);
            // Refresh followed by a Step respawns the mission, and the asserts check that it is a
            // new instance and that it still reads a count of 2.
            manager.Refresh();
            EngineLoop.Step();

            WorldMissionCommon respawned = manager.GetActiveMission<WorldMissionCommon>(missionGuid);
            Assert.NotSame(mission, respawned);
            Assert.Equal(2, respawned.GetVariable(Apples));
            Assert.Empty(errors);
            CabinetSeat.StopSession();
        }
    }
}
