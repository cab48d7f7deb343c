/*
 * Two players, the host and a client, dance the disco job, each on their own floor, and each is
 * paid for their own perfect moves. In every beat a dancer is placed on the floor's lit tile or on
 * the other tile, and Jump is tapped. The host hits both beats and the client only the second, so
 * at 2 per perfect the bags are 4 and 2. Mission builds two floors of two tiles and a dance of two
 * 2 s beats. It also registers a meter UI prefab under a fresh addressable key.
 */
using System;
using System.Collections.Generic;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using Game.Tests.Sandbox;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Island
{
    [Collection("Networking")]
    public class DiscoJobTests
    {
        /// <summary>
        /// The length of a beat; it is also the mission's perfect window, and the test waits this
        /// long between beats.
        /// </summary>
        private const float SecondsPerBeat = 2f;

        [Fact]
        public void TwoDancersAreEachPaidTheirOwnMoves()
        {
            // withClient adds a second machine whose player also appears on the host.
            using (SandboxRig rig = IslandJobKit.Session(withClient: true))
            {
                PlayerController hostPlayer = rig.HostPlayer;
                PlayerController clientPlayer = rig.ClientPlayerOnHost;
                IslandJobKit.SpawnCharacter(rig, hostPlayer);
                IslandJobKit.SpawnCharacter(rig, clientPlayer);
                Player dance = hostPlayer.GetPlayerControllerInputManager().GetRewiredPlayer();

                GameObject mission = Mission();
                IslandJobKit.TakeJob(IslandJobKit.Dispensor<GenericJobDispensor, JobMission>(mission), hostPlayer);
                DiscoJobMission job = null;
                // Dancing starts when the host has the job with both controllers on it and the
                // client's floor is assigned. That floor must also have a lit tile of 0 or more.
                Assert.True(NetTest.Pump(() => (job = rig.FindOn<DiscoJobMission>(rig.host)) && job.GetControllersOnJob().Count == 2 && Floor(job, clientPlayer) != null && Floor(job, clientPlayer).grid.GetLitTile() >= 0), "the dance did not start: " + string.Join(" | ", NetTest.Errors));
                // The wait for the second beat is timed from here.
                float beatStart = Time.time;
                // The client's camera is checked on the client's own copy of its player.
                Assert.True(NetTest.Pump(() => rig.OnClient(clientPlayer).GetCurrentCameraFocus() is CameraFocusLookAt && hostPlayer.GetCurrentCameraFocus() is CameraFocusLookAt), "the dancers do not see their floors");

                // First beat: the host's dancer on the lit tile, the client's dancer off it; both dance.
                StepOnto(Floor(job, hostPlayer), true);
                StepOnto(Floor(job, clientPlayer), false);
                Press(dance);
                // The host's meter is read right after the tap, with no further pumping.
                Assert.True(Meter(hostPlayer) > 0.5f, "the host's meter did not rise");
                Assert.True(NetTest.Pump(() => Meter(rig.OnClient(clientPlayer)) < 0.5f), "the client's meter did not fall");

                // Second beat: both on their lit tiles.
                NetTest.Pump(() => Time.time >= beatStart + SecondsPerBeat + 0.1f, 10000);
                StepOnto(Floor(job, hostPlayer), true);
                StepOnto(Floor(job, clientPlayer), true);
                Press(dance);

                Assert.True(NetTest.Pump(() => IslandJobKit.MoneyBags(rig).Count == 2, 10000), "not paid: " + string.Join(" | ", NetTest.Errors));
                List<int> bags = IslandJobKit.MoneyBags(rig);
                bags.Sort();
                // The bags are sorted because their order is not fixed: the host's two perfects
                // give 2 × 2 = 4 and the client's one gives 2.
                Assert.Equal(new[] { 2, 4 }, bags);
            }
        }

        private static DiscoDanceFloorPlayer Floor(DiscoJobMission job, PlayerController player)
        {
            // The floor whose controllerInUse is the player, or null when none is.
            return Array.Find(CabinetKit.Get<DiscoDanceFloorPlayer[]>(job, "danceFloors"), x => x.controllerInUse == player);
        }

        /// <summary>The floor's dancer steps onto the lit tile, or onto another.</summary>
        private static void StepOnto(DiscoDanceFloorPlayer floor, bool bLit)
        {
            Transform[] tiles = CabinetKit.Get<Transform[]>(floor.grid, "tiles");
            // With two tiles, the tile that is not lit is (lit + 1) % 2; if tile 1 is lit, the
            // dancer goes to tile 0.
            Transform tile = tiles[bLit ? floor.grid.GetLitTile() : (floor.grid.GetLitTile() + 1) % tiles.Length];
            floor.controllerInUse.GetPlayerCharacter().SetPlayerPositionAndRotation(tile.position, tile.rotation);
        }

        private static void Press(Player dance)
        {
            // Jump is held for three frames and released for three, so each call makes one clean
            // tap.
            dance.SetButtonStandIn("Jump", true);
            NetTest.PumpFrames(3);
            dance.SetButtonStandIn("Jump", false);
            NetTest.PumpFrames(3);
        }

        /// <summary>The player's disco meter, on that player's own game.</summary>
        private static float Meter(PlayerController player)
        {
            UIDiscoJob ui = player.GetPlayerBasedUI().GetComponentInChildren<UIDiscoJob>(true);
            // Returns -1 when the player has no disco UI.
            return ui ? CabinetKit.Get<Slider>(ui, "slider").value : -1f;
        }

        /// <summary>The disco: two floors of two tiles each, a dance of two beats, and its meter.</summary>
        private static GameObject Mission()
        {
            GameObject mission = SessionKit.NetworkPrefab("Game/Prefabs/Job/DiscoJobMission.prefab", typeof(DiscoJobMission));
            var floors = new DiscoDanceFloorPlayer[2];
            for (int i = 0; i < floors.Length; i++)
            {
                // The floors are 10 apart along x so that the dancers stay apart.
                GameObject floor = CabinetKit.Child(mission, "Floor" + i, new Vector3(10f * i, 0f, 0f));
                DiscoDanceFloorGrid grid = floor.AddComponent<DiscoDanceFloorGrid>();
                CabinetKit.Set(grid, "tiles", new[] { CabinetKit.Child(floor, "Tile0", new Vector3(-2f, 0f, 0f)).transform, CabinetKit.Child(floor, "Tile1", new Vector3(2f, 0f, 0f)).transform });
                floors[i] = new DiscoDanceFloorPlayer
                {
                    grid = grid,
                    spawnPoint = CabinetKit.Child(floor, "Spawn", new Vector3(0f, 0f, -3f)).AddComponent<PlayerCharacterSpawnPoint>(),
                    cameraTransform = CabinetKit.Child(floor, "Camera" + i, new Vector3(0f, 5f, -8f)).AddComponent<CameraFocusLookAt>().transform,
                };
            }
            DiscoJobMission job = mission.GetComponent<DiscoJobMission>();
            CabinetKit.Set(job, "danceFloors", floors);
            CabinetKit.Set(job, "secondsPerBeat", SecondsPerBeat);
            CabinetKit.Set(job, "beatsPerDance", 2);
            // The perfect window is the whole beat, so any tap while on the lit tile counts.
            CabinetKit.Set(job, "perfectSeconds", SecondsPerBeat);
            CabinetKit.Set(job, "moneyPerPerfect", 2);

            GameObject meter = EngineLoop.NewPrefab("UIDiscoJob", typeof(UIDiscoJob));
            CabinetKit.Set(meter.GetComponent<UIDiscoJob>(), "slider", CabinetKit.Child(meter, "Slider", Vector3.zero).AddComponent<Slider>());
            // A fresh GUID key gives the meter prefab an address that no other test shares, and
            // the job's AssetReference loads it by that key.
            string meterKey = Guid.NewGuid().ToString();
            Addressables.Register(meterKey, meter);
            CabinetKit.Set(job, "discoUIPrefab", new AssetReference(meterKey));
            return mission;
        }
    }
}
