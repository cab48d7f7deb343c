/*
 * Tests how Super Shopping maps distance to a track section. Isolated.Run calls a static body by
 * name, so the rig, player and error list live in static fields that Start fills. Every body calls
 * Start first: it builds a three-node track whose first node alone curves (0.5), seats player 0
 * and steps one frame. Each body then sets Distance or input, steps, and reads Section, Distance
 * or Curve.
 */
using System;
using System.Collections.Generic;
using Rewired;
using UnityEngine;
using Xunit;

namespace Game.Tests.Cabinets
{
    /// <summary>
    /// The track section lookup of Super Shopping: which node's section a distance lies in, the
    /// wrap past the end, and driving backwards from the start. Each test runs in a game
    /// session of its own (see Isolated), on a started cabinet.
    /// </summary>
    public class SuperShoppingTrackTests
    {
        /// <summary>
        /// Static because the bodies are static, and set again by each body's call to Start.
        /// </summary>
        private static List<string> errors;
        private static SuperShoppingRig rig;
        private static Player player;

        private static void Run(string body)
        {
            Isolated.Run(typeof(SuperShoppingTrackTests), body);
        }

        private static void Start()
        {
            errors = CabinetSeat.BeginSession();
            // Only the first node has a curve, so a positive Curve shows the first node is in use.
            rig = SuperShoppingRig.Build((100f, 0.5f), (100f, 0f), (100f, 0f));
            player = CabinetSeat.SitDown(rig.root, 0);
            EngineLoop.Step();
        }

        [Fact]
        public void ADistanceInsideTheFirstNodeIsItsSection()
        {
            Run(nameof(ADistanceInsideTheFirstNodeIsItsSectionBody));
        }

        private static void ADistanceInsideTheFirstNodeIsItsSectionBody()
        {
            Start();
            // 50 lies inside the first node, which spans 0 to 100.
            rig.Distance = 50f;
            EngineLoop.Step();

            Assert.Equal(1, rig.Section);
            Assert.Equal(50f, rig.Distance);
            CabinetSeat.StopSession();
        }

        [Fact]
        public void TheEndOfANodeBeginsTheNextSection()
        {
            Run(nameof(TheEndOfANodeBeginsTheNextSectionBody));
        }

        private static void TheEndOfANodeBeginsTheNextSectionBody()
        {
            Start();
            // Exactly 100, the end of the first node, already counts as section 2.
            rig.Distance = 100f;
            EngineLoop.Step();

            Assert.Equal(2, rig.Section);
            CabinetSeat.StopSession();
        }

        [Fact]
        public void PastTheEndTheDistanceWrapsToTheFirstSection()
        {
            Run(nameof(PastTheEndTheDistanceWrapsToTheFirstSectionBody));
        }

        private static void PastTheEndTheDistanceWrapsToTheFirstSectionBody()
        {
            Start();
            // 350 is beyond the 300-unit total, and the distance becomes 0 rather than 50.
            rig.Distance = 350f;
            EngineLoop.Step();

            Assert.Equal(0f, rig.Distance);
            Assert.Equal(1, rig.Section);
            CabinetSeat.StopSession();
        }

        [Fact]
        public void DrivingBackwardsAtTheStartKeepsToTheFirstNode()
        {
            Run(nameof(DrivingBackwardsAtTheStartKeepsToTheFirstNodeBody));
        }

        private static void DrivingBackwardsAtTheStartKeepsToTheFirstNodeBody()
        {
            Start();
            // Full reverse starting from distance 0.
            player.SetAxisStandIn("Vertical", -1f);
            EngineLoop.Run(10);

            Assert.True(errors.Count == 0, string.Join("\n", errors));
            // The distance goes below 0, yet the curve stays the first node's positive 0.5 and no
            // errors are recorded.
            Assert.True(rig.Distance < 0f);
            Assert.True(rig.Curve > 0f);
            CabinetSeat.StopSession();
        }
    }
}
