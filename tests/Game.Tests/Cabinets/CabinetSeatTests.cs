/*
 * Checks which player a Super Shopping cabinet follows. Entering the seat binds the cabinet to the
 * first player's Rewired player, and a second player who enters afterwards does not replace them.
 * Once that player exits, the cabinet reports no player and ignores that player's input. Each body
 * opens a session, collects its errors and must finish with that list empty.
 */
using System;
using System.Collections.Generic;
using Rewired;
using UnityEngine;
using Xunit;

namespace Game.Tests.Cabinets
{
    /// <summary>
    /// The cabinet's join to its seat: the seat's driver is who plays. Each test runs in a game
    /// session of its own (see Isolated).
    /// </summary>
    public class CabinetSeatTests
    {
        [Fact]
        public void ASecondPlayerCannotTakeTheCabinetFromItsPlayer()
        {
            // nameof keeps the name passed to Isolated.Run in step with the body method if it is
            // renamed.
            Isolated.Run(typeof(CabinetSeatTests), nameof(ASecondPlayerCannotTakeTheCabinetFromItsPlayerBody));
        }

        private static void ASecondPlayerCannotTakeTheCabinetFromItsPlayerBody()
        {
            // Errors raised during the session land in this list, and the body checks that it is
            // empty at the end.
            List<string> errors = CabinetSeat.BeginSession();
            // One straight node of distance 100 is enough to have a cabinet to sit at.
            SuperShoppingRig rig = SuperShoppingRig.Build((100f, 0f));
            PlayerController first = CabinetSeat.SpawnLocalPlayer(0);
            PlayerController second = CabinetSeat.SpawnLocalPlayer(1);

            CabinetSeat.Enter(rig.root, first);
            // The second player enters while the first is still seated.
            CabinetSeat.Enter(rig.root, second);

            // Assert.Same compares references, so the cabinet must hold the very Rewired object
            // for index 0, not the one for index 1.
            Assert.Same(ReInput.players.GetPlayer(0), rig.cabinet.GetPlayer());
            Assert.True(errors.Count == 0, string.Join("\n", errors));
            CabinetSeat.StopSession();
        }

        [Fact]
        public void WhenItsPlayerLeavesTheSeatTheCabinetNoLongerTakesTheirInput()
        {
            Isolated.Run(typeof(CabinetSeatTests), nameof(WhenItsPlayerLeavesTheSeatTheCabinetNoLongerTakesTheirInputBody));
        }

        private static void WhenItsPlayerLeavesTheSeatTheCabinetNoLongerTakesTheirInputBody()
        {
            List<string> errors = CabinetSeat.BeginSession();
            SuperShoppingRig rig = SuperShoppingRig.Build((100f, 0f));
            PlayerController controller = CabinetSeat.SpawnLocalPlayer(0);
            CabinetSeat.Enter(rig.root, controller);
            // Kept before Exit so the same Rewired player can still be fed input after leaving the
            // seat.
            Player rewired = rig.cabinet.GetPlayer();
            Assert.NotNull(rewired);

            CabinetSeat.Exit(rig.root, controller);
            rewired.SetAxisStandIn("Vertical", 1f);
            // Five frames at full forward axis; a cabinet still listening would move off distance
            // 0.
            EngineLoop.Run(5);

            Assert.Null(rig.cabinet.GetPlayer());
            // Distance staying at 0 shows the game took none of the input from the player who
            // left.
            Assert.Equal(0f, rig.Distance);
            Assert.True(errors.Count == 0, string.Join("\n", errors));
            CabinetSeat.StopSession();
        }
    }
}
