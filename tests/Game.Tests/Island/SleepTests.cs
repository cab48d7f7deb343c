using System.Collections.Generic;
using Game.Tests.Cabinets;
using HawkNetworking;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests.Island
{
    /// <summary>
    /// Sleeping through the night: the island's world manager skips the night once every player
    /// is asleep in bed.
    /// </summary>
    public class SleepTests
    {
        [Fact]
        public void APlayerStillInBedAtMiddayChangesNothing()
        {
            Isolated.Run(typeof(SleepTests), nameof(StillInBedAtMiddayBody));
        }

        private static void StillInBedAtMiddayBody()
        {
            List<string> errors = IslandPlayers.BeginSession();
            DayNightCycle cycle = PlaceDayNightCycle();
            // The island's world manager keeps the players' sleep (its chunks play no part here).
            var world = new GameObject("WorldManager");
            world.SetActive(false);
            world.AddComponent<WorldManagerSleep>();
            SceneManager.WakeSceneObjects(world);
            GameObject bed = PlaceBed();
            FreemodePlayerController player = IslandPlayers.SpawnLocalPlayer<FreemodePlayerController>(0);
            GameObject character = EngineLoop.NewPrefab("PlayerCharacter", typeof(PlayerCharacter));
            GameObject body = CabinetKit.Child(character, "Body", Vector3.zero);
            body.AddComponent<Rigidbody>();
            body.AddComponent<PlayerBody>();
            CabinetKit.Set(player, "playerCharacterPrefab", IslandPlayers.Register(character.GetComponent<PlayerCharacter>()));
            player.ServerSpawnPlayerCharacter(null);
            EngineLoop.RunUntil(() => player.GetPlayerCharacter() != null, 30);

            // The player goes to bed at midnight and is still in bed at midday.
            cycle.SetMidnight();
            CabinetSeat.Enter(bed, player);
            Assert.True(player.GetPlayerCharacter().IsInBedForSleeping());
            cycle.SetMidday();
            int day = cycle.GetDayNum();
            EngineLoop.Run(300);

            Assert.True(cycle.IsMidday(), "time of day " + cycle.GetTimeOfDay());
            Assert.Equal(day, cycle.GetDayNum());
            // The character has no model (art) to animate: only the errors of the sleep, the clock and the bed count.
            Assert.Empty(errors.FindAll(x => x.Contains("Sleep") || x.Contains("DayNightCycle") || x.Contains("Bed")));
            CabinetSeat.StopSession();
        }

        /// <summary>The world's networked day-night cycle, placed by the host.</summary>
        private static DayNightCycle PlaceDayNightCycle()
        {
            GameObject prefab = EngineLoop.NewPrefab("DayNightCycle", typeof(DayNightCycle));
            DayNightCycle cycle = prefab.GetComponent<DayNightCycle>();
            CabinetKit.Set(cycle, "skyBoxMaterialShared", new Material(Shader.Find("Skybox/Procedural")));
            CabinetKit.Set(cycle, "lightTransform", CabinetKit.Child(prefab, "Light", Vector3.zero).transform);
            foreach (string setting in new[] { "morningSettings", "middaySettings", "eveningSettings", "midnightSettings" })
            {
                CabinetKit.Set(cycle, setting, new DayNightSetting());
            }
            return (DayNightCycle)HawkNetworkManager.DefaultInstance.InstantiateNetworkPrefab(IslandPlayers.Register(cycle).gameObject, (Vector3?)null);
        }

        /// <summary>A bed in a house: a networked object with a one-place bed to enter.</summary>
        private static GameObject PlaceBed()
        {
            GameObject prefab = EngineLoop.NewPrefab("Bed", typeof(StaticObject), typeof(BedActionEnterExitInteract));
            // The bed is the lock's enter/exit action: the plain one added for the lock's
            // requirement before the bed was there goes, as the prefab holds only the bed.
            Object.DestroyImmediate(prefab.GetComponents<ActionEnterExitInteract>()[0]);
            PlayerSeat seat = CabinetKit.Child(prefab, "Seat", Vector3.zero).AddComponent<PlayerSeat>();
            CabinetKit.Set(CabinetKit.Get<object>(prefab.GetComponent<BedActionEnterExitInteract>(), "seatAllocation"), "playerSeats", new[] { seat });
            return HawkNetworkManager.DefaultInstance.InstantiateNetworkPrefab(IslandPlayers.Register(prefab.GetComponent<StaticObject>()).gameObject, (Vector3?)null).gameObject;
        }
    }
}
