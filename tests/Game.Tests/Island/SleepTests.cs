using System.Collections.Generic;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using UnityEngine;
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
            var session = new HostSession();
            List<string> errors = session.errors;
            session.Start();
            // A world played before (its intro and tutorial done): the start's island, whose world manager keeps the
            // players' sleep and whose day-night cycle keeps the time, loads with the player on it.
            SaveGameManager.Instance.GetSaveMissionData().Complete(System.Guid.Parse(Program.TutorialMissionId));
            SaveGameManager.Instance.GetSaveMissionData().Complete(System.Guid.Parse(Program.IntroMissionId));
            UnitySingleton<GameInstance>.Instance.Load(LoadScene.WobblyIsland);
            PlayerCharacter character = null;
            Assert.True(NetTest.Pump(() => (character = Object.FindObjectOfType<PlayerCharacter>()) && character.GetPlayerController() && DayNightCycle.Instance && DayNightCycle.Instance.networkObject != null, 10000), string.Join("\n", errors));
            DayNightCycle cycle = DayNightCycle.Instance;
            PlayerController player = character.GetPlayerController();
            GameObject bed = PlaceBed();

            // Midnight begins the next day, once; the player goes to bed then and is still in bed at midday.
            int night = cycle.GetDayNum();
            cycle.SetMidnight();
            EngineLoop.Run(10);
            Assert.Equal(night + 1, cycle.GetDayNum());
            CabinetSeat.Enter(bed, player);
            Assert.True(player.GetPlayerCharacter().IsInBedForSleeping());
            cycle.SetMidday();
            int day = cycle.GetDayNum();
            EngineLoop.Run(300);

            Assert.True(cycle.IsMidday(), "time of day " + cycle.GetTimeOfDay());
            Assert.Equal(day, cycle.GetDayNum());
            Assert.True(errors.Count == 0, string.Join("\n", errors));
            CabinetSeat.StopSession();
        }

        /// <summary>A bed in a house: a networked object with a one-place bed to enter.</summary>
        private static GameObject PlaceBed()
        {
            GameObject prefab = SessionKit.NetworkPrefab("Game/Prefabs/House/Bed.prefab", typeof(StaticObject), typeof(BedActionEnterExitInteract));
            // The bed is the lock's enter/exit action: the plain one added for the lock's
            // requirement before the bed was there goes, as the prefab holds only the bed.
            Object.DestroyImmediate(prefab.GetComponents<ActionEnterExitInteract>()[0]);
            PlayerSeat seat = CabinetKit.Child(prefab, "Seat", Vector3.zero).AddComponent<PlayerSeat>();
            CabinetKit.Set(CabinetKit.Get<object>(prefab.GetComponent<BedActionEnterExitInteract>(), "seatAllocation"), "playerSeats", new[] { seat });
            return CabinetSeat.Place(prefab);
        }
    }
}
