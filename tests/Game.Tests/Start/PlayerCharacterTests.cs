/*
 * Boots the game and plays solo on the island. It checks that the gameplay camera focuses on the
 * character and comes near it. It then checks that the character, put on a networked bench, sits
 * with its bottom point on the bench's seat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Game.Tests.Cabinets;
using HawkNetworking;
using UnityEngine;
using Xunit;

namespace Game.Tests.Start
{
    public class PlayerCharacterTests
    {
        [Fact]
        public void OnTheIslandTheCameraFollowsThePlayersCharacterAndASeatedBodySitsOnItsSeat() => Isolated.Run(typeof(PlayerCharacterTests), nameof(CameraAndSeat));

        private static void CameraAndSeat()
        {
            // A fresh data folder for each run, deleted at the end.
            string data = Path.Combine(Path.GetTempPath(), "character-test-" + Guid.NewGuid().ToString("N"));
            List<string> errors = MenuPlayer.Boot(data);
            PlayerController controller = MenuPlayer.PlaySolo(errors);
            PlayerCharacter character = controller.GetPlayerCharacter();

            // The camera focuses the character and comes to it.
            GameplayCamera camera = controller.GetGameplayCamera();
            Assert.Same(character.GetComponent<CameraFocusPlayerCharacter>(), camera.GetCameraFocus());
            EngineLoop.Run(120);
            // After 120 frames the camera must be between 1 and 10 units from the character's
            // transform.
            Assert.InRange(Vector3.Distance(camera.transform.position, character.GetPlayerTransform().position), 1f, 10f);

            // A bench away from the player: the player sits down on its seat.
            GameObject bench = CabinetSeat.NewCabinetPrefab("Bench");
            // Spawned through the network manager at (5, 2, 5), rather than only created from the
            // prefab.
            bench = HawkNetworkManager.DefaultInstance.InstantiateNetworkPrefab(bench, new Vector3(5f, 2f, 5f)).gameObject;
            CabinetSeat.Enter(bench, controller);
            // The pose is taken a few physics steps after the seat is given.
            EngineLoop.Run(10);
            Transform seat = bench.GetComponentInChildren<PlayerSeat>().GetSeatTransform();
            // Read from the anim controller's private field; being within 1 mm of the seat counts
            // as seated.
            Transform bottom = CabinetKit.Get<Transform>(character.GetPlayerCharacterAnimController(), "bottomSitdownTransform");
            Assert.True(Vector3.Distance(seat.position, bottom.position) < 0.001f, "sits at " + bottom.position + ", seat at " + seat.position);
            Assert.Empty(errors);

            Directory.Delete(data, true);
        }
    }
}
