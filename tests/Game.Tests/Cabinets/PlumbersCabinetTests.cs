using System;
using System.Collections.Generic;
using System.Linq;
using Rewired;
using UnityEngine;
using Xunit;

namespace Game.Tests.Cabinets
{
    /// <summary>
    /// The Plumbers cabinet, built as its scene holds it: the cabinet on the seat, a menu, the
    /// run's objects (world, water, camera) under the game object, a spawn point, and the player
    /// and floor prefabs.
    /// </summary>
    public sealed class PlumbersRig
    {
        public const float FloorHeight = 2f;
        public const float WaterBottom = -5f;
        public const float WaterSpeed = 2f;
        public static readonly Vector3 HeadOffset = new Vector3(0f, 1f, 0f);

        public GameObject root;
        public ArcadeMachinePlumbers cabinet;
        public PlumbersMainMenu menu;
        public PlumbersGame game;
        public PlumbersWorld world;
        public PlumbersWater water;
        public BoxCollider2D waterCollider;
        public PlumbersCamera plumbersCamera;
        public Transform spawn;
        public PlumbersPlayer playerPrefab;
        public PlumbersFloorSegment floorPrefab;

        public static PlumbersRig Build()
        {
            var rig = new PlumbersRig();

            // Prefabs: the player (body, animator, head) and one floor segment of FloorHeight.
            GameObject playerPrefab = EngineLoop.NewPrefab("PlumbersPlayer", typeof(Rigidbody2D), typeof(Animator), typeof(PlumbersPlayer));
            var head = new GameObject("Head");
            head.transform.SetParent(playerPrefab.transform, false);
            head.transform.localPosition = HeadOffset;
            rig.playerPrefab = playerPrefab.GetComponent<PlumbersPlayer>();
            CabinetKit.Set(rig.playerPrefab, "headTransform", head.transform);
            CabinetKit.Set(rig.playerPrefab, "animator", playerPrefab.GetComponent<Animator>());

            rig.floorPrefab = NewFloorPrefab();

            // The cabinet prefab, wired as the editor would, then placed in the world by the host.
            rig.root = CabinetSeat.NewCabinetPrefab("ArcadeMachinePlumbers");
            rig.cabinet = rig.root.AddComponent<ArcadeMachinePlumbers>();
            rig.spawn = CabinetKit.Child(rig.root, "PlayerSpawn", Vector3.zero).transform;

            GameObject menu = CabinetKit.Child(rig.root, "MainMenu", Vector3.zero);
            rig.menu = menu.AddComponent<PlumbersMainMenu>();
            CabinetKit.Set(rig.menu, "plumbers", rig.cabinet);

            GameObject game = CabinetKit.Child(rig.root, "Game", Vector3.zero);
            rig.game = game.AddComponent<PlumbersGame>();

            rig.world = CabinetKit.Child(game, "World", Vector3.zero).AddComponent<PlumbersWorld>();
            CabinetKit.Set(rig.world, "floorSegmentPrefabs", new[] { rig.floorPrefab });

            GameObject water = CabinetKit.Child(game, "Water", new Vector3(0f, WaterBottom, 0f));
            water.transform.localScale = new Vector3(20f, 0f, 1f);
            rig.water = water.AddComponent<PlumbersWater>();
            rig.waterCollider = water.AddComponent<BoxCollider2D>();
            rig.waterCollider.isTrigger = true;
            // The box grows upwards from the water's bottom edge as its y scale grows.
            rig.waterCollider.offset = new Vector2(0f, 0.5f);
            CabinetKit.Set(rig.water, "waterCollider", rig.waterCollider);
            CabinetKit.Set(rig.water, "waterGrowingSpeed", WaterSpeed);

            GameObject camera = CabinetKit.Child(game, "PlumbersCamera", new Vector3(0f, 0f, -10f));
            camera.AddComponent<Camera>();
            rig.plumbersCamera = camera.AddComponent<PlumbersCamera>();

            CabinetKit.Set(rig.cabinet, "playerSpawnPoint", rig.spawn);
            CabinetKit.Set(rig.cabinet, "playerPrefab", rig.playerPrefab);
            CabinetKit.Set(rig.cabinet, "plumbersCamera", rig.plumbersCamera);
            CabinetKit.Set(rig.cabinet, "plumbersWorld", rig.world);
            CabinetKit.Set(rig.cabinet, "plumbersWater", rig.water);
            CabinetKit.Set(rig.cabinet, "plumbersMainMenu", rig.menu);
            CabinetKit.Set(rig.cabinet, "plumbersGame", rig.game);

            rig.root = CabinetSeat.Place(rig.root);
            rig.cabinet = rig.root.GetComponent<ArcadeMachinePlumbers>();
            rig.spawn = rig.root.transform.Find("PlayerSpawn");
            rig.menu = rig.root.GetComponentInChildren<PlumbersMainMenu>(true);
            rig.game = rig.root.GetComponentInChildren<PlumbersGame>(true);
            rig.world = rig.root.GetComponentInChildren<PlumbersWorld>(true);
            rig.water = rig.root.GetComponentInChildren<PlumbersWater>(true);
            rig.waterCollider = rig.water.GetComponent<BoxCollider2D>();
            rig.plumbersCamera = rig.root.GetComponentInChildren<PlumbersCamera>(true);
            return rig;
        }

        /// <summary>
        /// A floor segment prefab: a floor of FloorHeight whose x the segment picks at random.
        /// </summary>
        public static PlumbersFloorSegment NewFloorPrefab()
        {
            GameObject floorPrefab = EngineLoop.NewPrefab("PlumbersFloor", typeof(PlumbersFloorSegment));
            var floor = new GameObject("Floor");
            floor.transform.SetParent(floorPrefab.transform, false);
            floor.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(4f, FloorHeight, 1f)) };
            floor.AddComponent<MeshRenderer>();
            PlumbersFloorSegment segment = floorPrefab.GetComponent<PlumbersFloorSegment>();
            CabinetKit.Set(segment, "floorTransform", floor.transform);
            return segment;
        }

        /// <summary>The player of the current run (the cabinet's own reference to it).</summary>
        public PlumbersPlayer Player => CabinetKit.Get<PlumbersPlayer>(cabinet, "plumbersPlayer");

        public bool PlayerDead => CabinetKit.Get<bool>(Player, "bDead");

        public float WaterTop => water.transform.position.y + water.transform.localScale.y;

        /// <summary>The floors alive under the world, lowest first.</summary>
        public List<PlumbersFloorSegment> Floors()
        {
            var floors = new List<PlumbersFloorSegment>();
            foreach (Transform child in world.transform)
            {
                PlumbersFloorSegment segment = child.GetComponent<PlumbersFloorSegment>();
                if (segment)
                {
                    floors.Add(segment);
                }
            }
            return floors.OrderBy(x => x.transform.position.y).ToList();
        }

        /// <summary>
        /// Presses any button of the cabinet's player for one frame, then lets it go.
        /// </summary>
        public void PressButton(Player player)
        {
            player.SetButtonStandIn("Jump", true);
            EngineLoop.Step();
            player.SetButtonStandIn("Jump", false);
        }
    }

    /// <summary>
    /// Each test runs in a game session of its own (see Isolated).
    /// </summary>
    public class PlumbersCabinetTests
    {
        [Fact]
        public void RunFromMenuToDrowningAndBackThenASecondCleanRun()
        {
            Isolated.Run(typeof(PlumbersCabinetTests), nameof(RunFromMenuToDrowningAndBackThenASecondCleanRunBody));
        }

        private static void RunFromMenuToDrowningAndBackThenASecondCleanRunBody()
        {
            List<string> errors = CabinetSeat.BeginSession();
            try
            {
                PlumbersRig rig = PlumbersRig.Build();
                EngineLoop.Step();
                Assert.False(rig.menu.gameObject.activeSelf);

                // A player sits down: the cabinet starts on its menu, for that player.
                Player rewired = CabinetSeat.SitDown(rig.root, 0);
                Assert.Same(ReInput.players.GetPlayer(0), rewired);
                Assert.Same(rewired, rig.cabinet.GetPlayer());
                Assert.True(rig.menu.gameObject.activeSelf);
                Assert.False(rig.game.gameObject.activeSelf);
                EngineLoop.Run(10);
                Assert.Null(rig.Player);

                // Another player's button does nothing; the cabinet's player's button starts a run.
                ReInput.players.GetPlayer(1).SetButtonStandIn("Jump", true);
                EngineLoop.Run(3);
                Assert.True(rig.menu.gameObject.activeSelf);
                rig.PressButton(rewired);
                Assert.False(rig.menu.gameObject.activeSelf);
                Assert.True(rig.game.gameObject.activeSelf);
                PlumbersPlayer first = rig.Player;
                Assert.NotNull(first);
                Assert.Equal(rig.spawn.position, first.transform.position);

                // The water rises every frame, by its speed per second.
                for (int i = 0; i < 5; i++)
                {
                    float before = rig.water.transform.localScale.y;
                    EngineLoop.Step();
                    Assert.Equal(before + Time.deltaTime * PlumbersRig.WaterSpeed, rig.water.transform.localScale.y, 4);
                }

                // Floors are added above as the player climbs; past ten the oldest goes.
                int startFloors = rig.Floors().Count;
                Assert.InRange(startFloors, 1, 4);
                PlumbersFloorSegment lowest = rig.Floors()[0];
                Assert.Equal(0f, lowest.transform.position.y);
                int most = 0;
                while (first.transform.position.y < 24f)
                {
                    first.transform.position += new Vector3(0f, 0.2f, 0f);
                    EngineLoop.Step();
                    List<PlumbersFloorSegment> floors = rig.Floors();
                    most = Math.Max(most, floors.Count);
                    Assert.True(floors.Last().transform.position.y > first.transform.position.y);
                }
                List<PlumbersFloorSegment> climbed = rig.Floors();
                Assert.Equal(10, most);
                Assert.Equal(10, climbed.Count);
                Assert.True(lowest == null);
                for (int i = 1; i < climbed.Count; i++)
                {
                    Assert.Equal(PlumbersRig.FloorHeight, climbed[i].transform.position.y - climbed[i - 1].transform.position.y, 4);
                }

                // The water touches the player (the trigger the physics would report), and the player
                // dies when it reaches the head.
                Assert.True(EngineLoop.RunUntil(() => rig.WaterTop >= first.transform.position.y, 3000));
                first.gameObject.SendMessage("OnTriggerEnter2D", rig.waterCollider);
                Transform head = CabinetKit.Get<Transform>(first, "headTransform");
                int framesAtHead = 0;
                while (!rig.PlayerDead)
                {
                    // The player checks before the water grows in a frame: one frame at most.
                    framesAtHead += rig.WaterTop >= head.position.y ? 1 : 0;
                    Assert.True(framesAtHead <= 1);
                    EngineLoop.Step();
                }
                Assert.True(rig.WaterTop >= head.position.y);
                float deathTime = Time.time;

                // Two seconds later the cabinet is back on its menu.
                Assert.True(EngineLoop.RunUntil(() => rig.menu.gameObject.activeSelf, 600));
                Assert.InRange(Time.time - deathTime, 2f, 2.1f);
                Assert.False(rig.game.gameObject.activeSelf);

                // A second run starts clean: a new player at the spawn, the water down, the floors
                // rebuilt from the bottom.
                rig.PressButton(rewired);
                EngineLoop.Step();
                PlumbersPlayer second = rig.Player;
                Assert.NotSame(first, second);
                Assert.True(first == null);
                Assert.False(rig.PlayerDead);
                Assert.Equal(rig.spawn.position, second.transform.position);
                Assert.InRange(rig.water.transform.localScale.y, 0f, 2 * Time.deltaTime * PlumbersRig.WaterSpeed + 1e-4f);
                List<PlumbersFloorSegment> rebuilt = rig.Floors();
                Assert.InRange(rebuilt.Count, 1, startFloors);
                Assert.Equal(0f, rebuilt[0].transform.position.y);
                Assert.True(errors.Count == 0, string.Join("\n", errors));
            }
            finally
            {
                CabinetSeat.StopSession();
            }
        }
    }
}
