using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game.Tests.Cabinets;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Start
{
    /// <summary>
    /// A player at the main menu, from the start: the boot through Program.Run, then the menus'
    /// buttons clicked through the event system as a pointer clicks them.
    /// </summary>
    public static class MenuPlayer
    {
        /// <summary>Boots the game to the main menu; returns the errors logged from the boot on.</summary>
        public static List<string> Boot(string data)
        {
            List<string> errors = CabinetKit.CaptureErrors();
            Program.Run(new[] { "--frames", "300", "--data", data });
            return errors;
        }

        /// <summary>Waits until the button can be clicked (shown and interactable), then clicks it.</summary>
        public static void Press(Button button)
        {
            Assert.True(EngineLoop.RunUntil(() => button && button.IsActive() && button.IsInteractable(), 300), "the button " + (button ? button.name : "") + " cannot be clicked");
            ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            EngineLoop.Run(2);
        }

        public static void Press(string path)
        {
            GameObject button = GameObject.Find(path);
            Assert.True(button, "no button " + path);
            Press(button.GetComponent<Button>());
        }

        /// <summary>The player presses a button and lets go.</summary>
        public static void Tap(Rewired.Player input, string action) => Push(input, action, 1f);

        /// <summary>The player presses submit on their pad once the selection takes it (shown and interactable).</summary>
        public static void Submit(Rewired.Player input, PlayerEventSystem events)
        {
            Assert.True(EngineLoop.RunUntil(() => events.GetSelected() && events.GetSelected().GetComponent<Selectable>().IsInteractable(), 300), "nothing to submit");
            Tap(input, "UISubmit");
        }

        /// <summary>The player pushes an axis one way (a pad's stick: 1 right or up, -1 left or down) and lets go.</summary>
        public static void Push(Rewired.Player input, string action, float value)
        {
            input.SetAxisStandIn(action, value);
            EngineLoop.Run(2);
            input.SetAxisStandIn(action, 0f);
            EngineLoop.Run(1);
        }

        /// <summary>
        /// The player, by an action, presses interact once its interactor takes input: the stand-in's
        /// physics finds no overlap, so the interactor is given the action as its scan around the player finds it.
        /// </summary>
        public static void Interact(PlayerController player, IActionEnterExitInteract action)
        {
            PlayerControllerInteractor interactor = player.GetPlayerControllerInteractor();
            Assert.True(EngineLoop.RunUntil(() => interactor.IsInteractorEnabled(), 300), "the interactor takes no input");
            Assert.True(action.IsAvaliableToEnter(player), action.GetGameObject().name + " cannot be entered");
            CabinetKit.Set(interactor, "nearbyAction", action);
            CabinetKit.Set(interactor, "updateActionsTime", Time.time);
            Tap(player.GetPlayerControllerInputManager().GetRewiredPlayer(), "ActionEnterExitInteract");
        }

        /// <summary>The player plays a while (the game saves at most every 10 s), pauses and exits to the main menu.</summary>
        public static void ExitToMenu(PlayerController player)
        {
            EngineLoop.Run(11 * 60);
            Tap(player.GetPlayerControllerInputManager().GetRewiredPlayer(), "UIPause");
            Assert.True(UnitySingleton<UIPauseMenuCanvas>.Instance.IsShowing());
            Press(UnitySingleton<UIPauseMenuCanvas>.Instance.transform.Find("Exit").GetComponent<Button>());
            Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().path == Program.MainMenuScene && UnityEngine.Object.FindObjectOfType<UIMainMenu>() && UnityEngine.Object.FindObjectOfType<UIMainMenu>().IsShowing(), 600));
        }

        /// <summary>Picks the first world in the world list (a new one when empty) and its first player.</summary>
        public static void PickWorldAndPlayer()
        {
            UISaveSlotButton world = null;
            Assert.True(EngineLoop.RunUntil(() => (world = UnityEngine.Object.FindObjectOfType<UISaveSlotButton>()) != null, 60), "no world to pick");
            // The list reads as the start's entries say: its title, and each world's name with its number, an empty one's "New game".
            string title = CabinetKit.Get<SaveSlotInfoData>(world, "slotInfo") == null ? "New game" : "World 1";
            Assert.Equal(("Select a world", title), (CabinetKit.Get<TMPro.TextMeshProUGUI>(UnityEngine.Object.FindObjectOfType<UISaveSlotSelector>(), "titleText").text, CabinetKit.Get<TMPro.TextMeshProUGUI>(world, "worldText").text));
            Press(CabinetKit.Get<Button>(world, "button"));
            UISavePlayerSlot player = null;
            Assert.True(EngineLoop.RunUntil(() => (player = UnityEngine.Object.FindObjectOfType<UISavePlayerSlot>()) != null, 60), "no player to pick");
            Press(player.GetComponent<Button>());
        }

        /// <summary>Plays solo on the island from the main menu (the first world, its first player, no tutorial); returns the player.</summary>
        public static PlayerController PlaySolo(List<string> errors)
        {
            Press("MainMenu-Canvas/MainMenu/Content/Play");
            Press("World-Canvas/Solo");
            PickWorldAndPlayer();
            DeclineTutorial();
            PlayerController player = IslandPlayer(errors);
            EngineLoop.Run(60);
            return player;
        }

        /// <summary>
        /// Waits for the player's character and UI on the island, reading on past the intro's
        /// cutscene, which a new world plays first (no character until it ends); returns the player.
        /// </summary>
        public static PlayerController IslandPlayer(List<string> errors)
        {
            WorldMissionManager missions = null;
            Guid intro = Guid.Parse(Program.IntroMissionId);
            Assert.True(EngineLoop.RunUntil(() => (missions = UnityEngine.Object.FindObjectOfType<WorldMissionManager>()) && missions.GetMission(intro), 1200), "the island's missions did not start: " + string.Join(" | ", errors));
            if (missions.IsMissionActive(intro))
            {
                UIMissionCutscenePages cutscene = null;
                Assert.True(EngineLoop.RunUntil(() => (cutscene = UnityEngine.Object.FindObjectOfType<UIMissionCutscenePages>()) && cutscene.IsShowing(), 600), "no cutscene: " + string.Join(" | ", errors));
                Assert.Null(UnityEngine.Object.FindObjectOfType<PlayerCharacter>());
                // The player reads the page and goes on.
                EngineLoop.Run(60);
                Tap(UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController().GetPlayerControllerInputManager().GetRewiredPlayer(), "UISubmit");
            }
            PlayerCharacter character = null;
            Assert.True(EngineLoop.RunUntil(() => (character = UnityEngine.Object.FindObjectOfType<PlayerCharacter>()) && character.GetPlayerController() && character.GetPlayerController().GetPlayerBasedUI(), 1200), "no player on the island: " + string.Join(" | ", errors));
            return character.GetPlayerController();
        }

        /// <summary>Answers No (the second of Yes and No) to the prompt that asks whether to play the tutorial.</summary>
        public static void DeclineTutorial()
        {
            UIGenericPrompt prompt = CabinetKit.Get<UIGenericPrompt>(UIPromptsCanvas.Instance, "genericPrompt");
            Assert.True(EngineLoop.RunUntil(() => prompt.IsShowing(), 60), "no tutorial prompt");
            GameObject no = CabinetKit.Get<List<GameObject>>(prompt, "buttons")[1];
            Assert.Equal("No", no.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            Press(no.GetComponent<Button>());
        }
    }

    public class StartFlowTests
    {
        [Fact]
        public void PlayingSoloFromTheMainMenuReachesTheIslandAndExitingReturnsToTheMenu() => Isolated.Run(typeof(StartFlowTests), nameof(SoloOnTheIslandAndBack));

        [Fact]
        public void APlayerWithAPadAloneAnswersTheMenusToTheIslandAndTheIslandsScreens() => Isolated.Run(typeof(StartFlowTests), nameof(PadAlone));

        private static void PadAlone()
        {
            string data = Path.Combine(Path.GetTempPath(), "start-pad-" + Guid.NewGuid().ToString("N"));
            List<string> errors = MenuPlayer.Boot(data);
            // The player picks up a pad, the one controller they play with.
            Rewired.Player input = Rewired.ReInput.players.GetPlayer(0);
            input.controllers.SetLastActiveControllerStandIn(Rewired.ReInput.controllers.ConnectJoystickStandIn("Pad", Guid.NewGuid()));
            ConstantEventSystem shared = UnitySingleton<ConstantEventSystem>.Instance;

            // The main menu's buttons are neighbours: from Play down to Arcade and Options; RB twice shows its longest page,
            // graphics, on its first row (of 15: SMAA quality shows with SMAA); the pad goes down every row and changes the last,
            // and UICancel discards it, back on Play.
            Assert.True(EngineLoop.RunUntil(() => shared.GetSelected() && shared.GetSelected().name == "Play", 60));
            MenuPlayer.Push(input, "UIVertical", -1f);
            Assert.Equal("Arcade", shared.GetSelected().name);
            MenuPlayer.Push(input, "UIVertical", -1f);
            MenuPlayer.Submit(input, shared);
            MenuPlayer.Tap(input, "UIRB");
            MenuPlayer.Tap(input, "UIRB");
            UIOptionsMenuSettingBase[] rows = UnitySingleton<UIOptionsCanvas>.Instance.transform.Find("UIOptionsGraphicsPage/Layout").GetComponentsInChildren<UIOptionsMenuSettingBase>();
            Assert.Equal(15, rows.Length);
            Assert.Same(rows[0].gameObject, shared.GetSelected());
            foreach (UIOptionsMenuSettingBase row in rows[1..])
            {
                MenuPlayer.Push(input, "UIVertical", -1f);
                Assert.Same(row.gameObject, shared.GetSelected());
            }
            float contrast = ((UIOptionsMenuSettingSlider)rows[^1]).GetCurrentOption();
            MenuPlayer.Push(input, "UIHorizontal", 1f);
            Assert.NotEqual(contrast, ((UIOptionsMenuSettingSlider)rows[^1]).GetCurrentOption());
            MenuPlayer.Tap(input, "UICancel");
            Assert.True(EngineLoop.RunUntil(() => shared.GetSelected() && shared.GetSelected().name == "Play", 60));

            // Solo opens the world list on its first world; UICancel closes it back to Solo, from which the pad goes down to Back.
            MenuPlayer.Submit(input, shared);
            MenuPlayer.Submit(input, shared);
            Assert.True(EngineLoop.RunUntil(() => shared.GetSelected() && shared.GetSelected().name == "button", 60));
            MenuPlayer.Tap(input, "UICancel");
            Assert.False(UnityEngine.Object.FindObjectOfType<UISaveSlotSelector>(true).IsShowing());
            Assert.Equal("Solo", shared.GetSelected().name);
            foreach (string button in new[] { "Host", "Tutorial", "SearchGames", "Back" })
            {
                MenuPlayer.Push(input, "UIVertical", -1f);
                Assert.Equal(button, shared.GetSelected().name);
            }
            MenuPlayer.Submit(input, shared);

            // Each menu starts on its first button: Play, Solo, the first world (a new one), the first player; the
            // tutorial's prompt on Yes, from which the pad goes right to No.
            foreach (string first in new[] { "Play", "Solo", "button", "Player0" })
            {
                Assert.True(EngineLoop.RunUntil(() => shared.GetSelected() && shared.GetSelected().name == first, 60), first + " is not selected but " + shared.GetSelected());
                MenuPlayer.Submit(input, shared);
            }
            UIGenericPrompt prompt = CabinetKit.Get<UIGenericPrompt>(UIPromptsCanvas.Instance, "genericPrompt");
            Assert.True(EngineLoop.RunUntil(() => prompt.IsShowing(), 60), "no tutorial prompt");
            Assert.Equal("Yes", shared.GetSelected().GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            MenuPlayer.Push(input, "UIHorizontal", 1f);
            Assert.Equal("No", shared.GetSelected().GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            MenuPlayer.Submit(input, shared);
            PlayerController player = MenuPlayer.IslandPlayer(errors);
            PlayerEventSystem own = player.GetPlayerBasedUI().GetPlayerEventSystem();
            EngineLoop.Run(60);

            // The jelly man offers his job: the pad starts on Accept and goes down to Decline.
            JobDispensorActionInteract jellyMan = UnityEngine.Object.FindObjectOfType<JobDispensorActionInteract>();
            UIJobInfo offer = player.GetPlayerBasedUI().GetUIJobCanvas().GetUIJobInfo();
            MenuPlayer.Interact(player, jellyMan);
            Assert.True(EngineLoop.RunUntil(() => offer.GetActiveJobInfo() && offer.GetActiveJobInfo().IsShowing(), 60), string.Join("\n", errors));
            Assert.Equal("acceptJobButton", own.GetSelected().name);
            MenuPlayer.Push(input, "UIVertical", -1f);
            Assert.Equal("declineJobButton", own.GetSelected().name);
            MenuPlayer.Submit(input, own);
            Assert.True(EngineLoop.RunUntil(() => !offer.GetActiveJobInfo().IsShowing(), 60));
            Assert.Null(player.GetPlayerControllerEmployment().GetActiveJob());

            // Offered again, the player accepts; talking to him then asks whether to quit, which the pad answers No.
            MenuPlayer.Interact(player, jellyMan);
            Assert.True(EngineLoop.RunUntil(() => offer.GetActiveJobInfo().IsShowing(), 60), string.Join("\n", errors));
            MenuPlayer.Submit(input, own);
            Assert.True(EngineLoop.RunUntil(() => player.GetPlayerControllerEmployment().GetActiveJob(), 300), string.Join("\n", errors));
            UIJobRequestQuit quit = player.GetPlayerBasedUI().GetComponentInChildren<UIJobRequestQuit>(true);
            MenuPlayer.Interact(player, jellyMan);
            Assert.True(EngineLoop.RunUntil(quit.IsShowing, 60), "no quit dialog: " + string.Join("\n", errors));
            Assert.Equal("noButton", own.GetSelected().name);
            MenuPlayer.Submit(input, own);
            Assert.False(quit.IsShowing());
            Assert.True(player.GetPlayerControllerEmployment().GetActiveJob());

            // The prop shop sells three props, the first chosen, which Buy starts on: the pad goes up from Buy to the third, picks it and buys it,
            // which brings the third's prop (the only one with a prop).
            GameObject prop = SessionKit.NetworkPrefab("Game/Prefabs/Props/Third.prefab", typeof(StaticObject));
            var items = new AssetReferenceT<ShopPropItem>[3];
            for (int i = 0; i < items.Length; i++)
            {
                ShopPropItem item = ScriptableObject.CreateInstance<ShopPropItem>();
                item.propPrefabRef = i == 2 ? new AssetReference(prop.GetComponent<StaticObject>().GetAssetIdRaw()) : null;
                items[i] = new AssetReferenceT<ShopPropItem>(Guid.NewGuid().ToString());
                Addressables.Register(items[i].AssetGUID, item);
            }
            ShopPropCatalog catalog = ScriptableObject.CreateInstance<ShopPropCatalog>();
            CabinetKit.Set(catalog, "propItemRefs", items);
            GameObject propShop = ShopTests.Shop(typeof(PropShop));
            CabinetKit.Set(propShop.GetComponent<PropShop>(), "propCatalog", catalog);
            CabinetKit.Set(propShop.GetComponent<PropShop>(), "propSpawnPoint", propShop.transform);
            CabinetSeat.Enter(CabinetSeat.Place(propShop), player);
            Assert.True(EngineLoop.RunUntil(() => own.GetSelected() && own.GetSelected().name == "buyButton" && own.GetSelected().GetComponent<Button>().IsInteractable(), 60), string.Join("\n", errors));
            MenuPlayer.Push(input, "UIVertical", 1f);
            UIPropShopItemButton[] itemButtons = player.GetPlayerBasedUI().GetComponentsInChildren<UIPropShopItemButton>();
            Assert.Same(itemButtons[2].gameObject, own.GetSelected());
            MenuPlayer.Submit(input, own);
            MenuPlayer.Push(input, "UIVertical", -1f);
            Assert.Equal("buyButton", own.GetSelected().name);
            MenuPlayer.Submit(input, own);
            Assert.True(EngineLoop.RunUntil(() => UnityEngine.Object.FindObjectsOfType<StaticObject>().Any(x => x.networkObject != null && x.GetAssetIdRaw() == prop.GetComponent<StaticObject>().GetAssetIdRaw()), 300), string.Join("\n", errors));

            // At the dye shop the pad goes down the dye screen's buttons to the hue's slider, and moves it.
            GameObject dyeShop = ShopTests.Shop(typeof(DyeShop));
            CabinetKit.Set(dyeShop.GetComponent<ActionEnterExitInteract>(), "cameraFocus", CabinetKit.Child(dyeShop, "Camera", new Vector3(0f, 1f, 3f)).AddComponent<CameraFocusLookAt>());
            GameObject dye = CabinetSeat.Place(dyeShop);
            CabinetSeat.Enter(dye, player);
            UIPlayerBasedShopDyeClothes dyeScreen = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedShopDyeClothes>(true);
            Assert.True(EngineLoop.RunUntil(() => own.GetSelected() == dyeScreen.gameObject, 60), string.Join("\n", errors));
            foreach (string button in new[] { "cancelButton", "buyButton", "hatButton", "topButton", "bottomButton", "lbButton", "rbButton", "defaultButton", "hueUISlider" })
            {
                MenuPlayer.Push(input, "UIVertical", -1f);
                Assert.Equal(button, own.GetSelected().name);
            }
            Slider hue = CabinetKit.Get<Slider>(dyeScreen, "hueSlider");
            float before = hue.value;
            MenuPlayer.Push(input, "UIHorizontal", 1f);
            Assert.True(hue.value > before, "the hue stays at " + before);
            CabinetSeat.Exit(dye, player);

            // The pause menu starts on Resume; the pad goes down its buttons to Controls, and on the remap list up to Discard
            // and right to Controls, the controls screen, whose OK closes it.
            MenuPlayer.Tap(input, "UIPause");
            Assert.Equal("Resume", shared.GetSelected().name);
            foreach (string option in new[] { "Respawn", "Map", "Options", "Controls" })
            {
                MenuPlayer.Push(input, "UIVertical", -1f);
                Assert.Equal(option, shared.GetSelected().name);
            }
            MenuPlayer.Submit(input, shared);
            foreach ((string action, string button) in new[] { ("UIVertical", "discardButton"), ("UIHorizontal", "Controls") })
            {
                MenuPlayer.Push(input, action, 1f);
                Assert.Equal(button, shared.GetSelected().name);
            }
            MenuPlayer.Submit(input, shared);
            Assert.Equal("okButton", shared.GetSelected().name);
            MenuPlayer.Submit(input, shared);

            // Paused again, the pad goes down to Exit, which returns to the main menu.
            MenuPlayer.Tap(input, "UIPause");
            Assert.Equal("Resume", shared.GetSelected().name);
            foreach (string option in new[] { "Respawn", "Map", "Options", "Controls", "Exit" })
            {
                MenuPlayer.Push(input, "UIVertical", -1f);
                Assert.Equal(option, shared.GetSelected().name);
            }
            MenuPlayer.Submit(input, shared);
            Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().path == Program.MainMenuScene && UnityEngine.Object.FindObjectOfType<UIMainMenu>() && UnityEngine.Object.FindObjectOfType<UIMainMenu>().IsShowing(), 600));
            Assert.True(errors.Count == 0, string.Join("\n", errors));

            Directory.Delete(data, true);
        }

        private static void SoloOnTheIslandAndBack()
        {
            string data = Path.Combine(Path.GetTempPath(), "start-flow-" + Guid.NewGuid().ToString("N"));
            List<string> errors = MenuPlayer.Boot(data);
            Assert.True(UnityEngine.Object.FindObjectOfType<UIMainMenu>().IsShowing());

            // One screen at a time (the main menu, play, arcade): the main menu from the boot; Play
            // and Arcade show theirs in its place, and their Back brings the main menu back.
            static bool Shows<T>() where T : UICanvas => UnityEngine.Object.FindObjectOfType<T>(true).IsShowing();
            (bool, bool, bool) Screens() => (Shows<UIMainMenuCanvas>(), Shows<UIMainMenuWorldCanvas>(), Shows<UIMainMenuArcadeCanvas>());
            Assert.Equal((true, false, false), Screens());
            MenuPlayer.Press("MainMenu-Canvas/MainMenu/Content/Play");
            Assert.Equal((false, true, false), Screens());
            // Solo opens the world list, which closes with the play screen.
            MenuPlayer.Press("World-Canvas/Solo");
            UISaveSlotSelector worlds = UnityEngine.Object.FindObjectOfType<UISaveSlotSelector>();
            Assert.True(worlds);
            MenuPlayer.Press("World-Canvas/Back");
            Assert.Equal((true, false, false), Screens());
            Assert.False(worlds.IsShowing());
            MenuPlayer.Press("MainMenu-Canvas/MainMenu/Content/Arcade");
            Assert.Equal((false, false, true), Screens());
            MenuPlayer.Press("Arcade-Canvas/Back");
            Assert.Equal((true, false, false), Screens());

            PlayerCharacter character = MenuPlayer.PlaySolo(errors).GetPlayerCharacter();
            Assert.Equal(Program.WobblyIslandScene, SceneManager.GetActiveScene().path);
            Assert.True(Vector3.Distance(UnityEngine.Object.FindObjectOfType<PlayerCharacterSpawnPoint>().transform.position, character.GetCenterFeetPosition()) < 0.001f);
            // The chunk scenes around the player are loaded with it.
            Assert.True(EngineLoop.RunUntil(() => SceneManager.GetSceneByName("Master_0,0").isLoaded, 600));

            // The player plays a while, pauses and exits to the main menu.
            MenuPlayer.ExitToMenu(character.GetPlayerController());
            EngineLoop.Run(60);
            Assert.Null(UnityEngine.Object.FindObjectOfType<PlayerCharacter>());

            // Back to the world just made: it is listed now, its player picked again, no tutorial asked.
            MenuPlayer.Press("MainMenu-Canvas/MainMenu/Content/Play");
            MenuPlayer.Press("World-Canvas/Solo");
            MenuPlayer.PickWorldAndPlayer();
            Assert.True(EngineLoop.RunUntil(() => UnityEngine.Object.FindObjectOfType<PlayerCharacter>() && SceneManager.GetActiveScene().path == Program.WobblyIslandScene, 1200), "not back on the island: " + string.Join(" | ", errors));
            Assert.Empty(errors);

            Directory.Delete(data, true);
        }
    }
}
