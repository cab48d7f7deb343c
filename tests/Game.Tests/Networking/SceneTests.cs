/*
 * Checks that a client follows a scene load started on the host, and that offline mode acts as a
 * host without sending anything. In the scene test the client runs as ScenePeer.RunClient through
 * NetTest.StartPeer, in a load context of its own, so host and client each have their own scene
 * manager and statics. The peer returns the network ids it saw as a string, and the host compares
 * that string with its own objects. Both sides register the same test scene, whose callback
 * creates two named NetTestBehaviour objects, so ids can be matched by object name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HawkNetworking;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests.Networking
{
    /// <summary>
    /// The client side of the scene test. It runs in its own load context, so it has its own
    /// engine, scenes and networking statics, as a second process would.
    /// </summary>
    public static class ScenePeer
    {
        /// <summary>
        /// The host passes the path without the .unity suffix to HawkSceneManager; the scene is
        /// registered under the path with the suffix.
        /// </summary>
        public const string ScenePathRaw = "Game/Scenes/NetTestScene";
        public const string SceneAssetPath = "Game/Scenes/NetTestScene.unity";

        public static void RegisterTestScene()
        {
            // The callback adds the two scene objects. Under ordinal comparison, SceneBox sorts
            // before SceneLamp.
            SceneManager.RegisterScene(SceneAssetPath, scene =>
            {
                new GameObject("SceneBox").AddComponent<NetTestBehaviour>();
                new GameObject("SceneLamp").AddComponent<NetTestBehaviour>();
            });
        }

        /// <summary>
        /// Joins the host, waits until the test scene is loaded here and its objects are
        /// registered with the host's network ids; returns "SceneBox=id;SceneLamp=id", or what
        /// went wrong.
        /// </summary>
        public static string RunClient(int port, int timeoutMs)
        {
            // This runs in the peer's load context, so Reset, the scene queue clear and
            // CaptureErrors act on the peer's own statics, not the host's.
            EngineLoop.Reset();
            NetTest.ResetSceneQueue();
            NetTest.CaptureErrors();
            RegisterTestScene();
            var client = NetTest.NewManager("Client", "ClientPlayer");
            try
            {
                // The port arrives as an int because only system types cross into the peer, so it
                // is cast back to ushort here.
                client.JoinServer("127.0.0.1", (ushort)port);
                string result = null;
                NetTest.Pump(() =>
                {
                    Scene scene = SceneManager.GetSceneByName("NetTestScene");
                    // The scene must exist and be loaded before its objects are looked for.
                    if (!scene.IsValid() || !scene.isLoaded)
                    {
                        return false;
                    }
                    var behaviours = UnityEngine.Object.FindObjectsOfType<NetTestBehaviour>();
                    // Waits until there are exactly two behaviours and neither has a null
                    // networkObject.
                    if (behaviours.Length != 2 || Array.Exists(behaviours, b => b.networkObject == null))
                    {
                        return false;
                    }
                    // Ordinal sorting by name gives the same order the host side uses, so the two
                    // result strings can be compared whole.
                    Array.Sort(behaviours, (a, b) => string.CompareOrdinal(a.name, b.name));
                    result = behaviours[0].name + "=" + behaviours[0].networkObject.GetNetworkID() + ";" + behaviours[1].name + "=" + behaviours[1].networkObject.GetNetworkID();
                    return true;
                }, timeoutMs);
                // If the pump times out, result stays null and a string with the connection state
                // and active scene name is returned instead, which then fails the host's
                // comparison.
                return result ?? "not loaded; connected=" + client.IsConnected() + " active=" + SceneManager.GetActiveScene().name;
            }
            finally
            {
                // The client disconnects however the wait ended.
                client.Disconnect();
            }
        }
    }

    [Collection("Networking")]
    public class SceneTests
    {
        [Fact]
        public void HostSceneLoadIsFollowedByTheClient()
        {
            EngineLoop.Reset();
            // The host side clears its own scene queue and registers the same scene so it can load
            // it too.
            NetTest.ResetSceneQueue();
            NetTest.CaptureErrors();
            ScenePeer.RegisterTestScene();
            ushort port = NetTest.FreePort();
            var host = NetTest.NewManager("Host", "HostPlayer");
            try
            {
                host.HostServer(4, port);

                // The peer waits up to 15000 ms and the host up to 20000 ms for the task, so the
                // peer's own timeout normally ends first and its message comes back.
                Task<string> peer = NetTest.StartPeer(typeof(ScenePeer), nameof(ScenePeer.RunClient), (int)port, 15000);

                // The scene load starts only once the host counts two players.
                Assert.True(NetTest.Pump(() => host.GetPlayers().Count == 2, 8000));

                HawkSceneManager.LoadSceneAsync(new LoadUnloadSceneData(ScenePeer.ScenePathRaw, true, LoadSceneMode.Single));
                // Pumping instead of blocking on the task keeps the host's frames running while
                // the peer works.
                Assert.True(NetTest.Pump(() => peer.IsCompleted, 20000));

                var hostBehaviours = UnityEngine.Object.FindObjectsOfType<NetTestBehaviour>();
                Array.Sort(hostBehaviours, (a, b) => string.CompareOrdinal(a.name, b.name));
                Assert.Equal(2, hostBehaviours.Length);
                // Built in the same format and order as the peer's result, for example
                // "SceneBox=5;SceneLamp=6" if the host gave those ids.
                string expected = hostBehaviours[0].name + "=" + hostBehaviours[0].networkObject.GetNetworkID() + ";" + hostBehaviours[1].name + "=" + hostBehaviours[1].networkObject.GetNetworkID();
                Assert.Equal(expected, peer.Result);
                Assert.Empty(NetTest.Errors);
            }
            finally
            {
                NetTest.Shutdown(host);
            }
        }

        [Fact]
        public void OfflineModeHasItsOwnHostConnectionAndSendsNothing()
        {
            EngineLoop.Reset();
            NetTest.CaptureErrors();
            var manager = NetTest.NewManager("Offline", "Solo");
            try
            {
                // Offline mode must still give a server with one connected player: itself as host,
                // named from playerName.
                manager.Offline();
                Assert.True(manager.IsOffline());
                Assert.True(manager.IsServer());
                Assert.True(manager.IsConnected());
                Assert.Single(manager.GetPlayers());
                HawkConnection me = manager.GetMe();
                Assert.True(me.IsHost && me.Me);
                Assert.Equal("Solo", me.Name);

                var prefab = NetTest.NewPrefab("Box", Guid.NewGuid());
                manager.RegisterPrefab(prefab);
                var box = (NetTestBehaviour)manager.InstantiateNetworkPrefab(prefab.gameObject, Vector3.zero);
                // The All RPC must run once on the local copy, and 120 frames give any queued send
                // time to happen before the counters are checked.
                box.networkObject.SendRPC(box.RPC_TO_ALL, RPCRecievers.All, 5);
                NetTest.PumpFrames(120);

                Assert.Equal(1, box.Count("all:5"));
                // Packets sent, packets batched and bytes sent must all stay at zero.
                Assert.Equal(0ul, manager.GetTotalPacketsSent());
                Assert.Equal(0ul, manager.GetTotalPacketsBatched());
                Assert.Equal(0ul, manager.GetTotalSendBytes());
                Assert.Empty(NetTest.Errors);
            }
            finally
            {
                NetTest.Shutdown(manager);
            }
        }
    }
}
