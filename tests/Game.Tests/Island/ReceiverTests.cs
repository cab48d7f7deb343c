/*
 * Each test wires networked prefabs for a host session, starts the session, loads them, drives one
 * interaction through the host's own player or objects, and then pumps frames until the expected
 * change shows on the host. Every public fact only passes the name of its private static body to
 * Isolated.Run. Isolated.Run loads this assembly into a fresh collectible load context, invokes
 * the body there and rethrows the body's own exception, so no engine or networking statics carry
 * over from one test to the next. Wiring happens on the prefabs before session.Start, and the
 * assertions then work on the copies that session.Load returns.
 */
using System.Collections.Generic;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using UnityEngine;
using Xunit;

namespace Game.Tests.Island
{
    /// <summary>
    /// Jobs on the island whose messages the host sends to everyone or to the others: on a host,
    /// a message to everyone runs on the host at once, one to the others never does.
    /// </summary>
    public class ReceiverTests
    {
        /// <summary>
        /// The fact does no work itself: Isolated.Run looks the body up by name with static and
        /// non-public binding flags, so the nameof must name the private static method exactly.
        /// </summary>
        [Fact]
        public void EnteringACarOnTheHostSeatsTheDriverInItsReplacement()
        {
            Isolated.Run(typeof(ReceiverTests), nameof(EnteringACarOnTheHostSeatsTheDriverInItsReplacementBody));
        }

        /// <summary>
        /// Runs inside the isolated load context, with a HostSession of its own that no other test
        /// shares.
        /// </summary>
        private static void EnteringACarOnTheHostSeatsTheDriverInItsReplacementBody()
        {
            var session = new HostSession();
            // The type list names the components the car prefab is built with; the GetComponent
            // calls below depend on PlayerBumperCar and ActionEnterExitInteract being among them.
            GameObject car = SessionKit.NetworkPrefab("Game/Prefabs/Vehicles/BumperCar.prefab", typeof(PlayerBumperCar), typeof(ActionEnterExitInteract));
            PlayerSeat seat = CabinetKit.Child(car, "DriverSeat", Vector3.zero).AddComponent<PlayerSeat>();
            // The enter/exit action's seatAllocation gets a one-element playerSeats array, so the
            // single driver has exactly one seat to take.
            CabinetKit.Set(CabinetKit.Get<object>(car.GetComponent<ActionEnterExitInteract>(), "seatAllocation"), "playerSeats", new[] { seat });
            // Start comes only after all wiring, so the session loads the car with its seat
            // already in place.
            session.Start();
            // Load returns the placed copies in the order they are passed; index 0 is the only
            // car, and from here on the test uses that copy rather than the prefab.
            ActionEnterExitInteract original = session.Load(car)[0].GetComponent<ActionEnterExitInteract>();
            PlayerController driver = CabinetSeat.SpawnLocalPlayer(0);

            // The test expects the enter request to swap the car for a new object that holds the
            // driver, rather than to seat the driver in this one.
            original.RequestEnter(driver);

            ActionEnterExitInteract replacement = null;
            // The lambda both stores and tests what FindDriven returns, so replacement is already
            // set once Pump reports true; the failure message lists the session's errors.
            Assert.True(NetTest.Pump(() => (replacement = FindDriven(driver)) != null), string.Join("\n", session.errors));
            // The driven car has to be a different instance, and the original's GameObject has to
            // be inactive once it is replaced.
            Assert.NotSame(original, replacement);
            Assert.False(original.gameObject.activeSelf);
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
        }

        [Fact]
        public void PressingTheFootballButtonOnTheHostResetsTheMatchAndAGoalIsShown()
        {
            Isolated.Run(typeof(ReceiverTests), nameof(PressingTheFootballButtonOnTheHostResetsTheMatchAndAGoalIsShownBody));
        }

        /// <summary>
        /// Builds a pitch with a ball, two goals and a scoreboard, and a separate button that finds
        /// the pitch only through a shared GUID.
        /// </summary>
        private static void PressingTheFootballButtonOnTheHostResetsTheMatchAndAGoalIsShownBody()
        {
            var session = new HostSession();
            GameObject ball = SessionKit.NetworkPrefab("Game/Prefabs/Football.prefab", typeof(Rigidbody), typeof(SphereCollider), typeof(DynamicObject));
            GameObject pitch = SessionKit.NetworkPrefab("Game/Prefabs/FootballPitch.prefab", typeof(FootballMinigame), typeof(GUIDComponent));
            // The GUID is fresh on each run, so the button can reach this pitch only through this
            // exact string.
            string pitchGuid = System.Guid.NewGuid().ToString();
            CabinetKit.Set(pitch.GetComponent<GUIDComponent>(), "guidString", pitchGuid);
            FootballMinigame minigame = pitch.GetComponent<FootballMinigame>();
            CabinetKit.Set(minigame, "footballPrefab", ball);
            // The ball's spawn transform sits one unit above the pitch's origin.
            CabinetKit.Set(minigame, "footballSpawnpoint", CabinetKit.Child(pitch, "BallSpawn", new Vector3(0f, 1f, 0f)).transform);
            // Each goal name serves both as the child's name and as the minigame field that
            // receives that child's ColliderTriggerEvent; the BoxCollider is made a trigger so
            // that entering it counts.
            foreach (string goal in new[] { "leftGoalCollider", "rightGoalCollider" })
            {
                GameObject goalObject = CabinetKit.Child(pitch, goal, Vector3.zero);
                goalObject.AddComponent<BoxCollider>().isTrigger = true;
                CabinetKit.Set(minigame, goal, goalObject.AddComponent<ColliderTriggerEvent>());
            }
            FootBallScoreBoard board = CabinetKit.Child(pitch, "ScoreBoard", Vector3.zero).AddComponent<FootBallScoreBoard>();
            // The board's left and right texts are separate children, created Left first and then
            // Right.
            CabinetKit.Set(board, "leftScoreText", CabinetKit.Child(board.gameObject, "Left", Vector3.zero).AddComponent<TMPro.TextMeshPro>());
            CabinetKit.Set(board, "rightScoreText", CabinetKit.Child(board.gameObject, "Right", Vector3.zero).AddComponent<TMPro.TextMeshPro>());
            CabinetKit.Set(minigame, "scoreBoard", board);
            // The button beside the pitch, wired to it by its GUID.
            GameObject button = SessionKit.NetworkPrefab("Game/Prefabs/TouchButtonSet.prefab", typeof(StaticObject), typeof(TouchButtonSet));
            // wobblySetBoolGUID ties the button to the pitch through the same GUID string set on
            // the pitch's GUIDComponent.
            CabinetKit.Set(button.GetComponent<TouchButtonSet>(), "wobblySetBoolGUID", pitchGuid);
            CabinetKit.Child(button, "Grab", Vector3.zero).AddComponent<GrabInteract>();
            // The button is placed three units along x, apart from the pitch at the origin.
            button.transform.position = new Vector3(3f, 0f, 0f);
            session.Start();
            // placed[0] is the pitch and placed[1] is the button, in the order they were passed.
            GameObject[] placed = session.Load(pitch, button);
            minigame = placed[0].GetComponent<FootballMinigame>();
            GrabInteract press = placed[1].GetComponentInChildren<GrabInteract>();
            // The texts come from the placed copy; GetComponentsInChildren returns them in
            // hierarchy order, Left then Right, which is the order the two-element arrays below
            // are compared in.
            TMPro.TextMeshPro[] scores = minigame.GetComponentsInChildren<TMPro.TextMeshPro>();
            // The pitch's GUID registers with the world once its network objects are up.
            NetTest.PumpFrames(5);

            // A player's hand presses the button.
            var arm = new GameObject("UpperArm");
            // The hand joint hangs off a separate object that carries RagdollUpperArm, and the
            // first argument to OnPlayerArmGrab is passed as null.
            arm.AddComponent<RagdollUpperArm>();
            press.OnPlayerArmGrab(null, CabinetKit.Child(arm, "Hand", Vector3.zero).AddComponent<RagdollHandJoint>());
            DynamicObject football = null;
            // Neither the pitch nor the button carries a DynamicObject, so the first one that
            // appears is the football spawned by the press; both scores then read 0.
            Assert.True(NetTest.Pump(() => (football = Object.FindObjectOfType<DynamicObject>()) != null), string.Join("\n", session.errors));
            Assert.Equal(new[] { "0", "0" }, System.Array.ConvertAll(scores, x => x.text));

            // SendMessage calls OnTriggerEnter on the right goal's object with the ball's collider
            // directly, with no physics step; afterwards the right text reads 1 and the left still
            // reads 0.
            CabinetKit.Get<ColliderTriggerEvent>(minigame, "rightGoalCollider").gameObject.SendMessage("OnTriggerEnter", football.GetComponent<Collider>());
            Assert.Equal(new[] { "0", "1" }, System.Array.ConvertAll(scores, x => x.text));
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
        }

        [Fact]
        public void PullingTheSewerLeverOnTheHostFloodsTheRoomThere()
        {
            Isolated.Run(typeof(ReceiverTests), nameof(PullingTheSewerLeverOnTheHostFloodsTheRoomThereBody));
        }

        /// <summary>
        /// Builds a trap room whose lever, once pulled, starts water that rises four units, then
        /// checks its height partway through and at the end.
        /// </summary>
        private static void PullingTheSewerLeverOnTheHostFloodsTheRoomThereBody()
        {
            var session = new HostSession();
            GameObject room = SessionKit.NetworkPrefab("Game/Prefabs/Sewer/RaisingWaterRoom.prefab", typeof(SewerRaisingWaterTrapRoom));
            SewerRaisingWaterTrapRoom trapRoom = room.GetComponent<SewerRaisingWaterTrapRoom>();
            // The room's trigger is the non-networked player trigger type.
            CabinetKit.Set(trapRoom, "roomTrigger", CabinetKit.Child(room, "RoomTrigger", Vector3.zero).AddComponent<WobblyPlayerCharacterTriggerNonNetworked>());
            // The lever: its handle, the interaction and the pull animation.
            GameObject leverObject = CabinetKit.Child(room, "Lever", Vector3.zero);
            ActionInteractLever lever = leverObject.AddComponent<ActionInteractLever>();
            // A single half-second clip serves as both the pulled and the unpulled clip below.
            var pull = new AnimationClip { name = "Pull", length = 0.5f };
            leverObject.AddComponent<Animation>().clip = pull;
            CabinetKit.Set(lever, "animation", leverObject.GetComponent<Animation>());
            CabinetKit.Set(lever, "pulledClip", pull);
            CabinetKit.Set(lever, "unpulledClip", pull);
            // The handle is a MeshRenderer on its own child, under the lever object.
            CabinetKit.Set(lever, "handleRenderer", CabinetKit.Child(leverObject, "Handle", Vector3.zero).AddComponent<MeshRenderer>());
            // The lever takes its interaction from an ActionInteractBasic on the same object, and
            // the player enters through that component below.
            CabinetKit.Set(lever, "actionInteractBasic", leverObject.AddComponent<ActionInteractBasic>());
            CabinetKit.Set(trapRoom, "waterTrapLever", lever);
            // The water: it rises from y=0 to y=4 along its curve in 4 s.
            GameObject water = CabinetKit.Child(room, "Water", Vector3.zero);
            SewerRaisingWaterTrap trap = water.AddComponent<SewerRaisingWaterTrap>();
            CabinetKit.Set(trap, "startTransform", CabinetKit.Child(room, "WaterStart", Vector3.zero).transform);
            CabinetKit.Set(trap, "endTransform", CabinetKit.Child(room, "WaterEnd", new Vector3(0f, 4f, 0f)).transform);
            // The collider's start transform sits one unit below the water's start, at y = -1.
            CabinetKit.Set(trap, "colliderStartTransform", CabinetKit.Child(room, "WaterBottom", new Vector3(0f, -1f, 0f)).transform);
            // With a linear curve from (0, 0) to (4, 1), t seconds give a fraction of t/4 of the
            // rise from 0 to 4; for example, at 1 s the fraction is 0.25 and the height is y = 1.
            CabinetKit.Set(trap, "waterRiseCurve", AnimationCurve.Linear(0f, 0f, 4f, 1f));
            CabinetKit.Set(trap, "waterTriggerCollider", CabinetKit.Child(room, "WaterTrigger", Vector3.zero).AddComponent<BoxCollider>());
            CabinetKit.Set(trap, "waterDeathCollider", CabinetKit.Child(room, "WaterDeath", Vector3.zero).AddComponent<BoxCollider>());
            CabinetKit.Set(trap, "audioCameraTrigger", CabinetKit.Child(room, "AudioArea", Vector3.zero).AddComponent<WobblyAudioCameraTrigger>());
            CabinetKit.Set(trap, "dontStopMusicTrigger", CabinetKit.Child(room, "MusicArea", Vector3.zero).AddComponent<WobblyAudioCameraTrigger>());
            CabinetKit.Set(trap, "endTrigger", CabinetKit.Child(room, "EndTrigger", Vector3.zero).AddComponent<WobblyPlayerCharacterTrigger>());
            CabinetKit.Set(trapRoom, "waterTrap", trap);
            session.Start();
            trapRoom = session.Load(room)[0].GetComponent<SewerRaisingWaterTrapRoom>();
            lever = trapRoom.GetComponentInChildren<ActionInteractLever>();
            // surface is the placed water's transform; its y is what the rise checks read.
            Transform surface = trapRoom.GetComponentInChildren<SewerRaisingWaterTrap>().transform;
            PlayerController player = CabinetSeat.SpawnLocalPlayer(0);

            lever.GetComponent<ActionInteractBasic>().RequestEnter(player);
            // Waiting first for the animation to start and then for it to stop matters: the stop
            // check alone would pass at once, before the pull had begun.
            Assert.True(NetTest.Pump(() => lever.GetComponent<Animation>().isPlaying));
            Assert.True(NetTest.Pump(() => !lever.GetComponent<Animation>().isPlaying));
            // The end of the pull animation tells the lever it is pulled.
            lever.gameObject.SendMessage("AnimationEvent_OnLeverPulled");

            NetTest.PumpFrames(60);
            // Going by the curve, y between 0.5 and 2 corresponds to anywhere from 0.5 s to 2 s of
            // rising, so the check accepts a wide range of elapsed time for the 60 frames.
            Assert.InRange(surface.position.y, 0.5f, 2f);
            NetTest.PumpFrames(240);
            // After 300 frames in all, the surface has to sit at the end transform's y = 4, to
            // three decimal places.
            Assert.Equal(4f, surface.position.y, 3);
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
        }

        [Fact]
        public void TheRightCoinsInTheCoinMachineOnTheHostCompleteThePuzzle()
        {
            Isolated.Run(typeof(ReceiverTests), nameof(TheRightCoinsInTheCoinMachineOnTheHostCompleteThePuzzleBody));
        }

        private static void TheRightCoinsInTheCoinMachineOnTheHostCompleteThePuzzleBody()
        {
            var session = new HostSession();
            // Each code pairs a display mesh named after its coin with that coin's DynamicObject;
            // both code lists and coins grow in step, in the same order.
            var codes = new List<PuzzleCoinMachineData>();
            var coins = new List<GameObject>();
            foreach (string coin in new[] { "Star", "Moon" })
            {
                GameObject prefab = SessionKit.NetworkPrefab("Game/Prefabs/Puzzle/" + coin + "Coin.prefab", typeof(Rigidbody), typeof(SphereCollider), typeof(DynamicObject), typeof(PuzzleCoin));
                // The position uses coins.Count before the Add, so the Star coin sits at x = 0 and
                // the Moon coin at x = 1, both at z = 3.
                prefab.transform.position = new Vector3(coins.Count, 0f, 3f);
                codes.Add(new PuzzleCoinMachineData { displayMesh = new Mesh { name = coin }, puzzlePrefab = prefab.GetComponent<DynamicObject>() });
                coins.Add(prefab);
            }
            GameObject machinePrefab = SessionKit.NetworkPrefab("Game/Prefabs/Puzzle/CoinMachine.prefab", typeof(PuzzleCoinMachine));
            var doors = new List<PuzzleCoinDoor>();
            var displays = new List<PuzzleCoinMachineDisplay>();
            // Door i is placed at x = i, and display i sits above it at y = 2; doors and displays
            // are created in turn.
            for (int i = 0; i < 2; i++)
            {
                PuzzleCoinDoor door = CabinetKit.Child(machinePrefab, "Door" + i, new Vector3(i, 0f, 0f)).AddComponent<PuzzleCoinDoor>();
                GameObject slot = CabinetKit.Child(door.gameObject, "Slot", Vector3.zero);
                slot.AddComponent<BoxCollider>().isTrigger = true;
                // The slot's trigger event and its placement transform both belong to the same
                // Slot child of the door.
                CabinetKit.Set(door, "colliderTriggerEvent", slot.AddComponent<ColliderTriggerEvent>());
                CabinetKit.Set(door, "coinPlacementTransform", slot.transform);
                doors.Add(door);
                GameObject display = CabinetKit.Child(machinePrefab, "Display" + i, new Vector3(i, 2f, 0f));
                displays.Add(new PuzzleCoinMachineDisplay { renderer = display.AddComponent<MeshRenderer>(), meshFilter = display.AddComponent<MeshFilter>() });
            }
            PuzzleCoinMachine machine = machinePrefab.GetComponent<PuzzleCoinMachine>();
            CabinetKit.Set(machine, "potentialCodes", codes.ToArray());
            CabinetKit.Set(machine, "inputs", doors.ToArray());
            CabinetKit.Set(machine, "codeDisplays", displays.ToArray());
            CabinetKit.Set(machine, "waterAnimator", CabinetKit.Child(machinePrefab, "Waterfall", Vector3.zero).AddComponent<Animator>());
            session.Start();
            // placed[0] is the machine, and placed[1] and placed[2] are the Star and Moon coins.
            GameObject[] placed = session.Load(machinePrefab, coins[0], coins[1]);
            machine = placed[0].GetComponent<PuzzleCoinMachine>();

            // The machine shows the order one symbol at a time; the player reads each display and
            // puts the coin of that symbol in the door below it.
            NetTest.PumpFrames(150);
            // Only the displays carry a MeshFilter, and they are in the same child order as the
            // doors, so shown[i] and slots[i] are display i and the door below it.
            MeshFilter[] shown = machine.GetComponentsInChildren<MeshFilter>();
            PuzzleCoinDoor[] slots = machine.GetComponentsInChildren<PuzzleCoinDoor>();
            for (int i = 0; i < 2; i++)
            {
                // The mesh on display i identifies its code, and that code's prefab name is then
                // matched against the names of the placed coins.
                string coin = codes.Find(x => x.displayMesh == shown[i].sharedMesh).puzzlePrefab.name;
                GameObject carried = System.Array.Find(placed, x => x.name == coin);
                // The coin's collider is sent into door i's slot trigger directly, without any
                // physics.
                slots[i].GetComponentInChildren<ColliderTriggerEvent>().gameObject.SendMessage("OnTriggerEnter", carried.GetComponent<Collider>());
            }

            Animator waterfall = machine.GetComponentInChildren<Animator>();
            // The waterfall animator's bHide bool turning true is what the test takes as the
            // finished puzzle.
            Assert.True(NetTest.Pump(() => waterfall.GetBool("bHide")), string.Join("\n", session.errors));
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
        }

        [Fact]
        public void TheBathThePrinterAndTheHifiAHostPlayerUsesChangeThere()
        {
            Isolated.Run(typeof(ReceiverTests), nameof(TheBathThePrinterAndTheHifiAHostPlayerUsesChangeThereBody));
        }

        /// <summary>
        /// Loads a bath, a printer and a hifi together and uses each one through the host's single
        /// local player.
        /// </summary>
        private static void TheBathThePrinterAndTheHifiAHostPlayerUsesChangeThereBody()
        {
            var session = new HostSession();
            GameObject bath = SessionKit.NetworkPrefab("Game/Prefabs/Mansion/Bath.prefab", typeof(Bath), typeof(ActionInteractBasic));
            // The bath is given its own ActionInteractBasic as interactBasic, and its Water child
            // as the transform it moves.
            CabinetKit.Set(bath.GetComponent<Bath>(), "interactBasic", bath.GetComponent<ActionInteractBasic>());
            CabinetKit.Set(bath.GetComponent<Bath>(), "waterTransform", CabinetKit.Child(bath, "Water", Vector3.zero).transform);
            GameObject printer = SessionKit.NetworkPrefab("Game/Prefabs/Bank/Printer.prefab", typeof(BankPrinter), typeof(ActionInteractBasic));
            CabinetKit.Set(printer.GetComponent<BankPrinter>(), "actionInteract", printer.GetComponent<ActionInteractBasic>());
            CabinetKit.Set(printer.GetComponent<BankPrinter>(), "enableWhenOn", CabinetKit.Child(printer, "Paper", Vector3.zero));
            // The printer's enableWhenOn object is its Paper child, which is the object the test
            // checks; printerNode is a navigation node on a child.
            CabinetKit.Set(printer.GetComponent<BankPrinter>(), "printerNode", CabinetKit.Child(printer, "Node", Vector3.zero).AddComponent<NPCNavigationNode>());
            GameObject hifi = SessionKit.NetworkPrefab("Game/Prefabs/Mansion/Hifi.prefab", typeof(HIFISystem));
            session.Start();
            GameObject[] placed = session.Load(bath, printer, hifi);
            PlayerController player = CabinetSeat.SpawnLocalPlayer(0);

            // The bath fills, and drains when it is used again.
            GameObject water = placed[0].GetComponent<Bath>().transform.Find("Water").gameObject;
            placed[0].GetComponent<ActionInteractBasic>().RequestEnter(player);
            Assert.True(NetTest.Pump(() => water.activeSelf), string.Join("\n", session.errors));
            // The filled bath gets 30 frames before the second use.
            NetTest.PumpFrames(30);
            placed[0].GetComponent<ActionInteractBasic>().RequestEnter(player);
            // The drain wait passes 8000 as Pump's second argument, unlike the other waits, which
            // pass none.
            Assert.True(NetTest.Pump(() => !water.activeSelf, 8000));

            // The printer comes on, and it cannot be used again while it is on.
            ActionInteractBasic printerUse = placed[1].GetComponent<ActionInteractBasic>();
            printerUse.RequestEnter(player);
            Assert.True(NetTest.Pump(() => placed[1].transform.Find("Paper").gameObject.activeSelf));
            // Right after switching on, the printer has to report that the same player cannot
            // enter it.
            Assert.False(printerUse.IsAvaliableToEnter(player));

            // The hifi's next track, twice, plays two tracks on.
            placed[2].GetComponent<HIFISystem>().NextMusic();
            NetTest.PumpFrames(5);
            placed[2].GetComponent<HIFISystem>().NextMusic();
            // currentIndex is read straight from the hifi's field; after two NextMusic calls with
            // frames between them, it has to reach 2.
            Assert.True(NetTest.Pump(() => CabinetKit.Get<int>(placed[2].GetComponent<HIFISystem>(), "currentIndex") == 2));
            Assert.True(session.errors.Count == 0, string.Join("\n", session.errors));
        }

        /// <summary>
        /// Returns the first ActionEnterExitInteract whose driver is this controller and whose
        /// WorldDynamicObject says it is not the original, or null so that Pump keeps waiting;
        /// leaving out the original keeps the car the request was made on from matching.
        /// </summary>
        private static ActionEnterExitInteract FindDriven(PlayerController driver)
        {
            foreach (ActionEnterExitInteract seat in Object.FindObjectsOfType<ActionEnterExitInteract>())
            {
                if (seat.GetDriverController() == driver && !seat.GetComponent<WorldDynamicObject>().IsOrignalObject())
                {
                    return seat;
                }
            }
            return null;
        }
    }
}
