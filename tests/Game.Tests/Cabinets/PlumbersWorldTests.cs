/*
 * Drives PlumbersWorld on its own, without a cabinet, through the floors it spawns from a single
 * floor prefab. Each test builds the world inactive, fills its prefab array, activates it, then
 * hands it a player transform and steps frames. Floors are read back sorted by height.
 * EngineLoop.Reset runs in the constructor and in Dispose, and xUnit creates a new instance for
 * each test and disposes it afterwards, so every test starts from a reset loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests.Cabinets
{
    /// <summary>
    /// The floor ring of the Plumbers world: where floors go, when one is added, and how many
    /// are kept.
    /// </summary>
    public class PlumbersWorldTests : IDisposable
    {
        private readonly PlumbersWorld world;
        private readonly Transform player;

        public PlumbersWorldTests()
        {
            EngineLoop.Reset();
            var worldObject = new GameObject("World");
            // Unity defers Awake and OnEnable of a component on an inactive object until it is
            // activated, so floorSegmentPrefabs is already set when they run.
            worldObject.SetActive(false);
            world = worldObject.AddComponent<PlumbersWorld>();
            CabinetKit.Set(world, "floorSegmentPrefabs", new[] { PlumbersRig.NewFloorPrefab() });
            worldObject.SetActive(true);
            player = new GameObject("Player").transform;
        }

        public void Dispose()
        {
            EngineLoop.Reset();
        }

        private List<PlumbersFloorSegment> Floors()
        {
            // Only active segments are found, sorted lowest first, so index 0 is the bottom floor.
            return world.GetComponentsInChildren<PlumbersFloorSegment>().OrderBy(x => x.transform.position.y).ToList();
        }

        private void StartAt(float y)
        {
            player.position = new Vector3(0f, y, 0f);
            // Setting the player is what starts the floors again, as the last test shows.
            world.SetPlayerTransform(player);
        }

        [Fact]
        public void TheFirstFloorIsPlacedAtTheOrigin()
        {
            // Even with the player far below, the first floor still appears at the origin.
            StartAt(-50f);
            EngineLoop.Step();

            PlumbersFloorSegment floor = Assert.Single(Floors());
            Assert.Equal(Vector3.zero, floor.transform.position);
        }

        [Fact]
        public void AFloorIsStackedOnThePreviousByItsHeightOnceThePlayerIsTwoHeightsBelowItsCentre()
        {
            // -2 × 2 = -4 is exactly two floor heights below the first floor's centre at 0, so a
            // second floor lands at y 2 within two frames.
            StartAt(-2f * PlumbersRig.FloorHeight);
            EngineLoop.Run(2);

            List<PlumbersFloorSegment> floors = Floors();
            Assert.Equal(2, floors.Count);
            Assert.Equal(PlumbersRig.FloorHeight, floors[1].transform.position.y);
        }

        [Fact]
        public void NoFloorIsAddedWhileThePlayerIsFurtherBelow()
        {
            // At -4.01 nothing is added in 30 frames, so -4 itself is the last height that adds a
            // floor.
            StartAt(-2f * PlumbersRig.FloorHeight - 0.01f);
            EngineLoop.Run(30);

            Assert.Single(Floors());
        }

        [Fact]
        public void TheEleventhFloorRemovesTheOldest()
        {
            // Far above, one floor is added per frame: ten frames give ten floors at y 0, 2, …,
            // 18.
            StartAt(1000f);
            EngineLoop.Run(10);
            List<PlumbersFloorSegment> ten = Floors();
            Assert.Equal(10, ten.Count);

            // The eleventh frame adds a floor at y 20 (10 × 2) and removes the one at 0, keeping
            // ten.
            EngineLoop.Step();

            List<PlumbersFloorSegment> after = Floors();
            Assert.Equal(10, after.Count);
            // A destroyed Unity object compares equal to null through Unity's == operator while
            // its reference is not null, so Assert.Null would not detect it.
            Assert.True(ten[0] == null);
            // The nine surviving floors are the same objects in the same order, so none of them
            // was moved or rebuilt.
            Assert.Equal(ten.Skip(1), after.Take(9));
            Assert.Equal(10f * PlumbersRig.FloorHeight, after[9].transform.position.y);
        }

        [Fact]
        public void SettingThePlayerClearsTheFloorsAndStartsAgainAtTheOrigin()
        {
            StartAt(1000f);
            EngineLoop.Run(5);
            List<PlumbersFloorSegment> old = Floors();

            StartAt(1000f);
            EngineLoop.Step();

            // All five floors from the first start are destroyed, not just hidden.
            Assert.All(old, x => Assert.True(x == null));
            PlumbersFloorSegment floor = Assert.Single(Floors());
            Assert.Equal(0f, floor.transform.position.y);
        }
    }
}
