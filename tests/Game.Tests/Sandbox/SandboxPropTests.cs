/*
 * Covers spawning props from the sandbox menu and through SandboxManager directly. The tests check
 * where a listed prop lands, that it reaches the client, that Clear all removes props on both
 * sides, which requests the server refuses, and the cap on spawned props. The rig's Props lists
 * host-side crates sorted by network ID, which the tests treat as oldest first.
 */
using Game.Tests.Networking;
using UnityEngine;
using Xunit;

namespace Game.Tests.Sandbox
{
    [Collection("Networking")]
    public class SandboxPropTests
    {
        [Fact]
        public void ListedPropSpawnsInFrontOfThePlayerForEveryoneAndClearAllRemovesThem()
        {
            using (SandboxRig rig = SandboxRig.Build(withClient: true))
            {
                ModdablePlayerController player = rig.HostPlayer;
                rig.SpawnCharacter(player);
                UIPlayerBasedSandBoxMenuCanvas canvas = rig.CanvasOf(player);

                SandboxUI.Press(canvas, "SandboxMenu");
                SandboxUI.Choose(canvas, "Props");
                // The first icon on the Props page opens the first catalogue category, titled
                // Boxes; the first icon there is the crate.
                SandboxUI.ChooseIcon(canvas, 0);
                Assert.Equal("Boxes", SandboxUI.Title(canvas));
                SandboxUI.ChooseIcon(canvas, 0);

                StaticObject prop = Assert.Single(rig.Props());
                // The crate (3 deep, 1 tall) is placed the least distance ahead and up: 6 forward,
                // 2 up.
                Transform playerTransform = player.GetPlayerTransform();
                Assert.Equal(playerTransform.position + playerTransform.forward * 6f + Vector3.up * 2f, prop.transform.position);
                // OnClient throws if the client never gets its copy, so a non-null result shows
                // the spawn reached the other player.
                Assert.NotNull(rig.OnClient(prop));

                // The client's player asks through the client's copy of the manager.
                ModdablePlayerController clientPlayerOnHost = rig.ClientPlayerOnHost;
                rig.SpawnCharacter(clientPlayerOnHost);
                Assert.NotNull(rig.CanvasOf(rig.OnClient(clientPlayerOnHost)));
                // The request goes from the client's copy of the manager with the client's copy of
                // its own controller.
                rig.OnClient(rig.Manager).ClientSpawnProp(rig.OnClient(clientPlayerOnHost), rig.listedProp);
                Assert.True(NetTest.Pump(() => rig.Props().Count == 2));

                // Two steps back: from the Boxes page to Props, then to the main page, where Clear
                // all is listed.
                SandboxUI.Back(canvas);
                SandboxUI.Back(canvas);
                SandboxUI.Choose(canvas, "Clear all");
                Assert.Empty(rig.Props());
                // Removal reaches the client over the network, so the client's side is pumped
                // until its crates are gone.
                Assert.True(NetTest.Pump(() => rig.Props(rig.client).Count == 0));
            }
        }

        [Fact]
        public void ServerRefusesAnUnlistedPropAnotherPlayersControllerAndAPlayerWithTheSandboxOff()
        {
            using (SandboxRig rig = SandboxRig.Build(withClient: true))
            {
                ModdablePlayerController hostPlayer = rig.HostPlayer;
                rig.SpawnCharacter(hostPlayer);
                SandboxManager manager = rig.Manager;

                manager.ClientSpawnProp(hostPlayer, rig.unlistedProp);
                NetTest.PumpFrames(5);
                Assert.Empty(rig.Props());
                // FindAll searches by name across every manager, so this shows no Unlisted object
                // was made anywhere, not just on the host.
                Assert.Empty(FindAll<StaticObject>("Unlisted"));
                Assert.Contains(NetTest.Errors, x => x.Contains("not a valid spawnable object"));

                // The client names the host's controller.
                SandboxManager clientManager = rig.OnClient(manager);
                // The client passes the host's controller, which it does not own, so no crate may
                // appear.
                clientManager.ClientSpawnProp(rig.OnClient(hostPlayer), rig.listedProp);
                NetTest.PumpFrames(30);
                Assert.Empty(rig.Props());

                // The gamemode's mod controller turns the player's sandbox off.
                hostPlayer.GetModPlayerController().ServerSetSandboxUIEnabled(false);
                manager.ClientSpawnProp(hostPlayer, rig.listedProp);
                NetTest.PumpFrames(5);
                Assert.Empty(rig.Props());
            }
        }

        [Fact]
        public void PastTheCapTheOldestSpawnedPropGoes()
        {
            using (SandboxRig rig = SandboxRig.Build())
            {
                ModdablePlayerController player = rig.HostPlayer;
                rig.SpawnCharacter(player);
                SandboxManager manager = rig.Manager;
                // 999 is the cap: the count stays at 999 when one more crate is asked for.
                for (int i = 0; i < 999; i++)
                {
                    manager.ClientSpawnProp(player, rig.listedProp);
                }
                NetTest.PumpFrames(2);
                // Props sorts by network ID, so element 0 is the first crate spawned.
                StaticObject oldest = rig.Props()[0];
                Assert.Equal(999, rig.Props().Count);

                manager.ClientSpawnProp(player, rig.listedProp);
                NetTest.PumpFrames(10);
                // A destroyed Unity object converts to false, so this shows the oldest crate was
                // removed to make room.
                Assert.False(oldest);
                Assert.Equal(999, rig.Props().Count);
            }
        }

        /// <summary>
        /// Unlike the rig's Props, this matches by name prefix across all loaded objects, whichever
        /// manager owns them.
        /// </summary>
        private static System.Collections.Generic.List<T> FindAll<T>(string name) where T : Component
        {
            var list = new System.Collections.Generic.List<T>(Object.FindObjectsOfType<T>());
            return list.FindAll(x => x.name.StartsWith(name));
        }
    }
}
