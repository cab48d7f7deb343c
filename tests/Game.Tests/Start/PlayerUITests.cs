using System;
using System.Collections.Generic;
using System.IO;
using Game.Tests.Cabinets;
using Game.Tests.Island;
using Game.Tests.Networking;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Start
{
    /// <summary>The start's player UI on the island, reached from Program.Run: the job offer, the job's quit dialog, the race's countdown, the wardrobe's list, the money HUD, the to-do list and the map.</summary>
    public class PlayerUITests
    {
        [Fact]
        public void AJobOfferedIsTakenByClickingItsAcceptButton() => Isolated.Run(typeof(PlayerUITests), nameof(JobOffer));

        [Fact]
        public void AJobIsKeptOnNoAndQuitOnYesWhenThePlayerTalksToTheJobGiverAgainAndTheNextIslandsMinimapDrawsHimAfterLeavingDuringTheJob() => Isolated.Run(typeof(PlayerUITests), nameof(JobQuit));

        [Fact]
        public void TheRaceJobsCountdownIsShownAtItsStart() => Isolated.Run(typeof(PlayerUITests), nameof(RaceCountdown));

        [Fact]
        public void APieceIsPutOnFromTheWardrobesList() => Isolated.Run(typeof(PlayerUITests), nameof(WardrobeList));

        [Fact]
        public void TheMoneyHudShowsTheChangeThenTheNewTotal() => Isolated.Run(typeof(PlayerUITests), nameof(MoneyHud));

        [Fact]
        public void TheToDoListShowsTheGlyphsOfAPadTouched() => Isolated.Run(typeof(PlayerUITests), nameof(ToDoGlyphs));

        [Fact]
        public void TheMapOpensAndClosesWithItsButtonEachTimeAndDrawsAWaypointPlacedAtItsCursorOrPointerAtAnyFieldOfViewAndTheMinimapDrawsThePlayerAndTheWaypoint() => Isolated.Run(typeof(PlayerUITests), nameof(Map));

        /// <summary>A new solo world's player on the island plays; no error may be logged.</summary>
        internal static void OnTheIsland(Action<PlayerController, List<string>> play)
        {
            string data = Path.Combine(Path.GetTempPath(), "player-ui-" + Guid.NewGuid().ToString("N"));
            List<string> errors = MenuPlayer.Boot(data);
            play(MenuPlayer.PlaySolo(errors), errors);
            Assert.True(errors.Count == 0, string.Join("\n", errors));
            EngineLoop.Reset();
            Directory.Delete(data, true);
        }

        private static void JobOffer() => OnTheIsland((player, errors) =>
        {
            QuizStudio studio = QuizStudio.Build(1, QuizStudio.Question("Which is red?", JobAnswerButtonType.A, "Cherry", "Grass", "Sky", "Snow"));

            // The player asks the quiz's dispensor for its job (as interacting with it does), and is offered it.
            studio.dispensor.RequestJob(player);
            UIJobInfo offer = player.GetPlayerBasedUI().GetUIJobCanvas().GetUIJobInfo();
            Assert.True(EngineLoop.RunUntil(() => offer.GetActiveJobInfo() && offer.GetActiveJobInfo().IsShowing(), 60));
            Assert.Null(player.GetPlayerControllerEmployment().GetActiveJob());
            MenuPlayer.Press(CabinetKit.Get<Button>(offer.GetActiveJobInfo(), "acceptJobButton"));

            Assert.True(EngineLoop.RunUntil(() => player.GetPlayerControllerEmployment().GetActiveJob() is QuizMasterJobMission quiz && quiz.IsJobStarted(), 300), string.Join("\n", errors));
            Assert.False(offer.GetActiveJobInfo().IsShowing());
        });

        private static void JobQuit() => OnTheIsland((player, errors) =>
        {
            // The player takes the jelly man's job at his offer.
            JobDispensorActionInteract jellyMan = UnityEngine.Object.FindObjectOfType<JobDispensorActionInteract>();
            MenuPlayer.Interact(player, jellyMan);
            UIJobInfo offer = player.GetPlayerBasedUI().GetUIJobCanvas().GetUIJobInfo();
            Assert.True(EngineLoop.RunUntil(() => offer.GetActiveJobInfo() && offer.GetActiveJobInfo().IsShowing(), 60), string.Join("\n", errors));
            MenuPlayer.Press(CabinetKit.Get<Button>(offer.GetActiveJobInfo(), "acceptJobButton"));
            PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
            Assert.True(EngineLoop.RunUntil(() => employment.GetActiveJob(), 300), string.Join("\n", errors));
            JobMission job = employment.GetActiveJob();

            // The player turns until the view takes in the delivery point: its marker shows on the gameplay canvas where the camera sees it.
            Camera view = player.GetGameplayCamera().GetCamera();
            Vector3 endpoint = ((DeliveryJobMission)job).GetDeliveryEndpointTrigger().transform.position;
            Rewired.Player input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
            input.SetAxisStandIn("LookDeltaX", 1f);
            Assert.True(EngineLoop.RunUntil(() => view.WorldToViewportPoint(endpoint).x < 0.9f, 600), "the view does not turn to the delivery point");
            input.SetAxisStandIn("LookDeltaX", 0f);
            UIPlayerBasedWorldIcon marker = player.GetPlayerBasedUI().GetUIGameplayCanvas().GetComponentInChildren<UIPlayerBasedWorldIcon>();
            Assert.True(CabinetKit.Get<RectTransform>(marker, "target").gameObject.activeSelf);
            Vector3 shown = view.WorldToScreenPoint(player.GetGameplayCamera().GetCanvasRectTransform().TransformPoint(((RectTransform)marker.transform).anchoredPosition));
            Assert.True(Vector2.Distance(shown, view.WorldToScreenPoint(endpoint)) < 0.5f, shown + " is not the delivery point's screen point " + view.WorldToScreenPoint(endpoint));

            // Talking to him again asks whether to quit: No keeps the job on, Yes quits it.
            UIJobRequestQuit quit = player.GetPlayerBasedUI().GetComponentInChildren<UIJobRequestQuit>(true);
            MenuPlayer.Interact(player, jellyMan);
            Assert.True(EngineLoop.RunUntil(quit.IsShowing, 60), "no quit dialog: " + string.Join("\n", errors));
            MenuPlayer.Press(CabinetKit.Get<Button>(quit, "noButton"));
            EngineLoop.Run(60);
            Assert.Same(job, employment.GetActiveJob());
            MenuPlayer.Interact(player, jellyMan);
            Assert.True(EngineLoop.RunUntil(quit.IsShowing, 60), "no quit dialog");
            MenuPlayer.Press(CabinetKit.Get<Button>(quit, "yesButton"));
            Assert.True(EngineLoop.RunUntil(() => !employment.GetActiveJob(), 300), string.Join("\n", errors));

            // The player takes the job again and leaves to the main menu during it; on the island played again, the minimap draws the job giver's icon.
            MenuPlayer.Interact(player, jellyMan);
            Assert.True(EngineLoop.RunUntil(() => offer.GetActiveJobInfo().IsShowing(), 60), string.Join("\n", errors));
            MenuPlayer.Press(CabinetKit.Get<Button>(offer.GetActiveJobInfo(), "acceptJobButton"));
            Assert.True(EngineLoop.RunUntil(() => employment.GetActiveJob(), 300), string.Join("\n", errors));
            MenuPlayer.ExitToMenu(player);
            MenuPlayer.Press("MainMenu-Canvas/MainMenu/Content/Play");
            MenuPlayer.Press("World-Canvas/Solo");
            MenuPlayer.PickWorldAndPlayer();
            PlayerController again = MenuPlayer.IslandPlayer(errors);
            Assert.True(Draws(again, UnityEngine.Object.FindObjectOfType<GenericJobDispensor>().transform.position), "the second island's minimap does not draw the job giver's icon");
        });

        private static void RaceCountdown() => OnTheIsland((player, errors) =>
        {
            // The race's course: its mission, with one start point and the start's car to race in, and its dispensor.
            GameObject race = SessionKit.NetworkPrefab("Game/Prefabs/Job/RaceJobMission.prefab", typeof(RaceJobMission));
            GameObject startPoints = CabinetKit.Child(race, "StartPoints", Vector3.zero);
            CabinetKit.Child(startPoints, "Start0", new Vector3(0f, 0f, 10f));
            CabinetKit.Set(race.GetComponent<RaceJobMission>(), "playerStartPoints", startPoints.transform);
            CabinetKit.Set(race.GetComponent<RaceJobMission>(), "defaultVehicle", SessionKit.Registered<GameObject>("Game/Prefabs/Vehicles/Car.prefab").GetComponent<PlayerVehicle>());
            GameObject dispensor = SessionKit.NetworkPrefab("Game/Prefabs/Job/RaceGroundJobDispensor.prefab", typeof(RaceGroundJobDispensor));
            CabinetKit.Set(dispensor.GetComponent<RaceGroundJobDispensor>(), "jobMissionPrefabs", new[] { race.GetComponent<RaceJobMission>() });
            IslandJobKit.TakeJob(CabinetSeat.Place(dispensor).GetComponent<RaceGroundJobDispensor>(), player);

            // At its start the countdown shows, counts three, two, one and go on the session's clock (milliseconds of
            // real time), then hides.
            UIRaceJobComponentJobStartCountdown countdown = player.GetPlayerBasedUI().GetUIJobCanvas().GetUIRaceJobComponentCanvas().GetStartCountdown();
            Assert.True(EngineLoop.RunUntil(countdown.IsShowing, 300), "no countdown: " + string.Join("\n", errors));
            foreach (string image in new[] { "threeImage", "twoImage", "oneImage", "goImage" })
            {
                Assert.True(NetTest.Pump(() => CabinetKit.Get<GameObject>(countdown, image).activeSelf, 4000), image + " not shown");
            }
            Assert.True(NetTest.Pump(() => !countdown.IsShowing(), 2000));

            // The race's minute runs from the go: the job's timer shows the seconds left, counting down.
            UIJobComponentJobTimer timer = player.GetPlayerBasedUI().GetUIJobCanvas().GetUIJobComponentCanvas().GetJobTimer();
            TMPro.TextMeshProUGUI timeLeft = CabinetKit.Get<TMPro.TextMeshProUGUI>(timer, "timerText");
            Assert.True(timer.IsShowing());
            int seconds = int.Parse(timeLeft.text);
            Assert.InRange(seconds, 50, 59);
            Assert.True(NetTest.Pump(() => int.Parse(timeLeft.text) == seconds - 1, 2000), "the time left stays at " + timeLeft.text);
        });

        private static void WardrobeList() => OnTheIsland((player, errors) =>
        {
            CharacterCustomize customize = player.GetPlayerCharacter().GetPlayerCharacterCustomize();
            UIPlayerBasedGameplayWardrobeCanvas canvas = EnterWardrobe(player);
            UIClothingIcon icon = canvas.GetComponentInChildren<UIClothingIcon>();
            // The list opens on the hats: the start's hat, which the player puts on and keeps.
            Assert.Null(customize.GetClothingHat());
            MenuPlayer.Press(CabinetKit.Get<Button>(icon, "button"));
            Assert.True(EngineLoop.RunUntil(() => customize.GetClothingHat(), 60), string.Join("\n", errors));
            ClothingAssetReference[] clothes = CabinetKit.Get<ClothingAssetReference[]>(SessionKit.Registered<AllClothingAssetReferences>("Game/ScriptableObject/Data/AllClothingAssetReferences.asset"), "clothings");
            Assert.Equal(Array.Find(clothes, x => x.selectionType == ClothingSelectionType.Hat).clothingGuidStr, customize.GetClothingHat().GetGUIDString());
            MenuPlayer.Press(canvas.transform.Find("applyButton").GetComponent<Button>());
            Assert.False(canvas.IsShowing());
            Assert.True(customize.GetClothingHat());
        });

        /// <summary>The player enters the island's wardrobe; returns its list once shown, its icons taking clicks.</summary>
        public static UIPlayerBasedGameplayWardrobeCanvas EnterWardrobe(PlayerController player)
        {
            MenuPlayer.Interact(player, UnityEngine.Object.FindObjectOfType<Wardrobe>().GetComponent<ActionEnterExitInteract>());
            UIPlayerBasedGameplayWardrobeCanvas canvas = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedGameplayWardrobeCanvas>(true);
            Assert.True(EngineLoop.RunUntil(() => canvas.IsShowing() && canvas.GetComponentInChildren<UIClothingIcon>(), 60));
            // The icons' buttons take clicks from their first frame on.
            EngineLoop.Run(2);
            return canvas;
        }

        private static void MoneyHud() => OnTheIsland((player, errors) =>
        {
            UIPlayerBasedGameplayMoney money = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedGameplayMoney>(true);
            UIPlayerBasedGameplayMoneyAdd popup = CabinetKit.Get<UIPlayerBasedGameplayMoneyAdd>(money, "moneyAdd");
            TMPro.TextMeshProUGUI total = CabinetKit.Get<TMPro.TextMeshProUGUI>(money, "moneyText");

            // The player is paid, as a job's pay comes in: the change pops up, then the total follows when the popup's animation ends.
            player.GetPlayerControllerEmployment().UpdateMoney(1234);
            Assert.True(EngineLoop.RunUntil(() => popup.IsShowing(), 300));
            Assert.Equal("+1234", CabinetKit.Get<TMPro.TextMeshProUGUI>(popup, "moneyAddText").text);
            Assert.Equal("0", total.text);
            popup.gameObject.SendMessage("OnFinishedAnimation");
            Assert.Equal("1234", total.text);
            Assert.False(popup.IsShowing());
        });

        private static void ToDoGlyphs() => OnTheIsland((player, errors) =>
        {
            // The player touches a pad: the to-do list shows the pad's glyphs for its toggle and the mission's.
            Rewired.Player input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
            var pad = new Rewired.Joystick("Pad", Guid.NewGuid());
            input.controllers.AddController(pad, false);
            input.controllers.SetLastActiveControllerStandIn(pad);
            EngineLoop.Run(2);
            UIPlayerBasedToDoList toDoList = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedToDoList>(true);
            Assert.Same(InputGlyphs.GetGlyph(input, "UITodoList"), CabinetKit.Get<Image>(toDoList, "toggleInputImage").sprite);
            Assert.Same(InputGlyphs.GetGlyph(input, UIPlayerBasedToDoListMissionButton.Rewired_ToggleActiveAction), CabinetKit.Get<Image>(toDoList, "toggleMissionActiveGlythImage").sprite);
        });

        private static void Map() => OnTheIsland((player, errors) =>
        {
            Rewired.Player input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
            var pad = new Rewired.Joystick("Pad", Guid.NewGuid());
            input.controllers.AddController(pad, false);
            input.controllers.SetLastActiveControllerStandIn(pad);
            // The map opens on the player; the stick pans it under the cursor, which stays at its centre.
            UIPlayerBasedMapCanvas map = player.GetPlayerBasedUI().GetMapCanvas();
            MenuPlayer.Tap(input, "Map");
            Assert.True(map.IsShowing(), string.Join("\n", errors));
            Transform view = UnityEngine.Object.FindObjectOfType<MapCamera>().transform;
            float x = view.position.x;
            input.SetAxisStandIn("Horizontal", 1f);
            EngineLoop.Run(10);
            input.SetAxisStandIn("Horizontal", 0f);
            Assert.True(view.position.x > x + 1f);

            // The waypoint button places the waypoint at the cursor: the point of the island at the map's centre.
            MenuPlayer.Tap(input, "UIWaypoint");
            Assert.True(player.GetPlayerControllerWaypoint().IsWaypointCreated());
            Vector3 waypoint = CabinetKit.Get<MinimapIcon>(player.GetPlayerControllerWaypoint(), "waypointIconLocal").transform.position;
            Assert.True(OnTheMap(view.position, waypoint), waypoint + " is not at the map's centre " + view.position);

            MenuPlayer.Tap(input, "Map");
            Assert.False(map.IsShowing());
            Assert.True(player.GetPlayerControllerInputManager().IsGameplayInputEnabled());

            // The minimap camera, above the player, draws the player's marker, the waypoint's icon and the job giver's where they are.
            Assert.True(Draws(player, player.GetPlayerTransform().position), "the player's marker is not drawn on the minimap");
            Assert.True(Draws(player, waypoint), "the waypoint's icon is not drawn on the minimap");
            Assert.True(Draws(player, UnityEngine.Object.FindObjectOfType<GenericJobDispensor>().transform.position), "the job giver's icon is not drawn on the minimap");

            // The player sets the field of view to 90 on the options' settings page and applies it.
            MenuPlayer.Tap(input, "UIPause");
            MenuPlayer.Press(UnitySingleton<UIPauseMenuCanvas>.Instance.transform.Find("Options").GetComponent<Button>());
            Transform options = UnitySingleton<UIOptionsCanvas>.Instance.transform;
            MenuPlayer.Press(options.Find("Tabs/UIOptionsSettingsPage").GetComponent<Button>());
            UIOptionsMenuSettingSlider fov = Array.Find(options.Find("UIOptionsSettingsPage/Layout").GetComponentsInChildren<UIOptionsMenuSettingSlider>(), row => CabinetKit.Get<TMPro.TMP_Text>(row, "titleText").text == "Field of view");
            CabinetKit.Get<Slider>(fov, "slider").value = 90f;
            MenuPlayer.Press(options.Find("Apply").GetComponent<Button>());
            MenuPlayer.Press(UnitySingleton<UIPauseMenuCanvas>.Instance.transform.Find("Resume").GetComponent<Button>());
            Assert.Equal(90f, player.GetGameplayCamera().GetFOV());

            // With the mouse the map opens again; the waypoint button takes the old waypoint away, then places one
            // under the pointer, at 90% across and 80% up the map's view, which the map camera draws.
            input.controllers.SetLastActiveControllerStandIn(input.controllers.Mouse);
            Input.SetMousePosition(new Vector3(1728f, 864f, 0f));
            MenuPlayer.Tap(input, "Map");
            Assert.True(map.IsShowing());
            Camera camera = UnityEngine.Object.FindObjectOfType<MapCamera>().GetCamera();
            MenuPlayer.Tap(input, "UIWaypoint");
            Assert.False(player.GetPlayerControllerWaypoint().IsWaypointCreated());
            MenuPlayer.Tap(input, "UIWaypoint");
            MinimapIcon icon = CabinetKit.Get<MinimapIcon>(player.GetPlayerControllerWaypoint(), "waypointIconLocal");
            Vector3 expected = camera.transform.position + new Vector3(0.8f * camera.orthographicSize * camera.aspect, 0f, 0.6f * camera.orthographicSize);
            Assert.True(OnTheMap(expected, icon.transform.position), icon.transform.position + " is not under the pointer at " + expected);
            Assert.True(Draws(player, icon.transform.position), "the waypoint's icon is not drawn");
        });

        /// <summary>Whether the minimap's renderer, as the player's map cameras draw, draws an icon for the player centred on the point.</summary>
        private static bool Draws(PlayerController player, Vector3 point)
        {
            object meshes = CabinetKit.Get<Array>(UnitySingleton<MinimapIconRenderer>.Instance, "batchedIconsMesh").GetValue(player.GetLocalPlayerid());
            return EngineLoop.RunUntil(() =>
            {
                List<Mesh> drawn = CabinetKit.Get<List<Mesh>>(meshes, "meshes").GetRange(0, CabinetKit.Get<int>(meshes, "activeMeshCount"));
                // Each icon is a quad of four corners, centred on its point.
                return drawn.Exists(mesh =>
                {
                    for (int i = 0; i + 3 < mesh.vertices.Length; i += 4)
                    {
                        if (OnTheMap((mesh.vertices[i] + mesh.vertices[i + 2]) / 2f, point)) return true;
                    }
                    return false;
                });
            }, 30);
        }

        /// <summary>The two points are one on the map (seen from above: x and z).</summary>
        private static bool OnTheMap(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z)) < 0.01f;
    }
}
