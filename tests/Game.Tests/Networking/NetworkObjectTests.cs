/*
 * Runs networked prefab objects over a real loopback session. Each test resets the engine loop,
 * starts capturing logged errors, brings up a host and client through the NetTest helpers, and
 * registers the same prefab on both managers. It then sends traffic and pumps frames until the
 * expected effect appears. The first test takes one spawned object through every RPC receiver
 * kind, a sub-behaviour's RPC, ownership moving both ways and destruction. The second checks that
 * a buffered RPC reaches a client that joins after it was sent. Each test ends with
 * NetTest.Shutdown in a finally block.
 */
using System;
using HawkNetworking;
using UnityEngine;
using Xunit;

namespace Game.Tests.Networking
{
    /// <summary>
    /// xUnit does not run tests of the same named collection in parallel, which these tests need
    /// because the engine loop, scene queue and captured error list are static.
    /// </summary>
    [Collection("Networking")]
    public class NetworkObjectTests
    {
        /// <summary>
        /// The test treats a null result as the spawn not having arrived yet, and Pump polls on it.
        /// </summary>
        private static NetTestBehaviour FindOnClient(HawkNetworkManager client, uint networkid)
        {
            return client.FindNetworkBehaviour<NetTestBehaviour>(networkid);
        }

        [Fact]
        public void SpawnedPrefabReachesTheClientAndCarriesRpcsOwnershipAndDestroy()
        {
            // Reset comes first so the managers below are created on a fresh engine loop.
            EngineLoop.Reset();
            NetTest.CaptureErrors();
            // HostAndJoin throws if the client is not accepted within Pump's default 5000 ms, so a
            // failed join stops the test here.
            var (host, client, port) = NetTest.HostAndJoin();
            try
            {
                // A new Guid per test keeps this prefab's asset id apart from prefabs registered
                // by other tests.
                Guid assetId = Guid.NewGuid();
                var prefab = NetTest.NewPrefab("Box", assetId);
                // Both managers register the same prefab, so the client has it when the host's
                // spawn arrives.
                host.RegisterPrefab(prefab);
                client.RegisterPrefab(prefab);

                // The cast holds because NewPrefab puts a NetTestBehaviour on the prefab root; the
                // position (1,2,3) is checked on the client copy to show that the spawn carries
                // the transform.
                var hostBox = (NetTestBehaviour)host.InstantiateNetworkPrefab(prefab.gameObject, new Vector3(1, 2, 3));
                Assert.NotNull(hostBox);
                uint id = hostBox.networkObject.GetNetworkID();

                NetTestBehaviour clientBox = null;
                // The lambda assigns clientBox as it checks, so once Pump returns true clientBox
                // holds the client's copy.
                Assert.True(NetTest.Pump(() => (clientBox = FindOnClient(client, id)) != null));
                Assert.Equal(new Vector3(1, 2, 3), clientBox.transform.position);
                // The host that spawned the object owns it at first; the client copy does not.
                Assert.True(hostBox.networkObject.IsOwner());
                Assert.False(clientBox.networkObject.IsOwner());

                // Client to server.
                clientBox.networkObject.SendRPC(clientBox.RPC_TO_SERVER, RPCRecievers.Server, "hello");
                // The host's handler prefixes the string, so "hello" is recorded as
                // "server:hello". The sending copy must record nothing.
                Assert.True(NetTest.Pump(() => hostBox.Count("server:hello") == 1));
                Assert.Equal(0, clientBox.Count("server:hello"));

                // Server to all: the host's own copy runs it once, locally, and the client once.
                hostBox.networkObject.SendRPC(hostBox.RPC_TO_ALL, RPCRecievers.All, 42);
                // No pump is needed: the host's own copy runs an All RPC inside SendRPC itself.
                Assert.Equal(1, hostBox.Count("all:42"));
                Assert.True(NetTest.Pump(() => clientBox.Count("all:42") == 1));

                // A sub-behaviour shares the object's network object and carries its own RPCs.
                var hostPart = hostBox.GetComponentInChildren<NetTestSubBehaviour>();
                var clientPart = clientBox.GetComponentInChildren<NetTestSubBehaviour>();
                // On the client copy, the sub-behaviour's three phases must each run once, in this
                // order.
                Assert.Equal(new[] { "RegisterRPCs", "NetworkStart", "NetworkPost" }, clientPart.phases.ToArray());
                Assert.Same(clientBox.networkObject, clientPart.networkObject);
                Assert.Same(clientBox, clientPart.GetNetworkBehaviour());
                // Sent with Others from the host, so the client copy of the part is the one
                // expected to record "sub:part".
                hostPart.networkObject.SendRPC(hostPart.RPC_SUB, RPCRecievers.Others, "part");
                Assert.True(NetTest.Pump(() => clientPart.received.Contains("sub:part")));

                // Server to others: not the host.
                hostBox.networkObject.SendRPC(hostBox.RPC_TO_OTHERS, RPCRecievers.Others, true);
                Assert.True(NetTest.Pump(() => clientBox.Count("others:True") == 1));
                // Unlike All, Others from the server leaves out the host's own copy.
                Assert.Equal(0, hostBox.Count("others:True"));

                // Client to others: the server runs it and the sender does not get its own back.
                clientBox.networkObject.SendRPC(clientBox.RPC_TO_OTHERS, RPCRecievers.Others, false);
                Assert.True(NetTest.Pump(() => hostBox.Count("others:False") == 1));
                // Twenty extra frames give any echo back to the sender time to arrive before the
                // check that the client recorded none.
                NetTest.PumpFrames(20);
                Assert.Equal(0, clientBox.Count("others:False"));

                // Ownership moves to the client; then an Owner RPC reaches only it.
                hostBox.networkObject.AssignOwnership(host.GetPlayers().Find(p => !p.Me));
                // The player picked is the host's record of the only other player; Pump waits
                // until the client sees the transfer.
                Assert.True(NetTest.Pump(() => clientBox.networkObject.IsOwner()));
                Assert.False(hostBox.networkObject.IsOwner());
                // The ownershipChanged callback added in NetworkStart recorded true on the client
                // copy when it became owner.
                Assert.Contains(true, clientBox.ownershipChanges);

                // The Vector3 is recorded through its string form, so the checks match only on the
                // "owner:" prefix.
                hostBox.networkObject.SendRPC(hostBox.RPC_TO_OWNER, RPCRecievers.Owner, new Vector3(4, 5, 6));
                Assert.True(NetTest.Pump(() => clientBox.received.Exists(x => x.StartsWith("owner:"))));
                Assert.False(hostBox.received.Exists(x => x.StartsWith("owner:")));

                // A client's Owner RPC goes through the server, which hands it to the owner.
                clientBox.networkObject.SendRPC(clientBox.RPC_TO_OWNER, RPCRecievers.Owner, Vector3.one);
                // The count of owner entries goes from 1 to 2 because the client, as owner,
                // receives its own Owner RPC after the server relays it. The host copy still
                // records none.
                Assert.True(NetTest.Pump(() => clientBox.received.FindAll(x => x.StartsWith("owner:")).Count == 2));
                Assert.False(hostBox.received.Exists(x => x.StartsWith("owner:")));

                // The host takes it back.
                hostBox.networkObject.TakeOwnership();
                // The wait is on the client losing ownership; the host's side is checked
                // afterwards.
                Assert.True(NetTest.Pump(() => !clientBox.networkObject.IsOwner()));
                Assert.True(hostBox.networkObject.IsOwner());

                // Destroy on both sides.
                hostBox.networkObject.Destroy();
                // A destroyed Unity object compares as false, so this waits until both copies are
                // destroyed.
                Assert.True(NetTest.Pump(() => !hostBox && !clientBox));
                Assert.Null(client.FindNetworkObject(id));
                Assert.Null(host.FindNetworkObject(id));
                // Errors holds each error, exception or assert logged on any thread since
                // CaptureErrors, so the whole exchange must have logged none.
                Assert.Empty(NetTest.Errors);
            }
            finally
            {
                // The client is disconnected before the host, and then the engine loop and
                // Addressables registry are reset for the next test.
                NetTest.Shutdown(client, host);
            }
        }

        [Fact]
        public void BufferedRpcReachesAClientThatJoinsLater()
        {
            EngineLoop.Reset();
            NetTest.CaptureErrors();
            // The late client is created now but joins only after the RPCs below have been sent.
            ushort port = NetTest.FreePort();
            var host = NetTest.NewManager("Host", "HostPlayer");
            var late = NetTest.NewManager("LateClient", "LatePlayer");
            try
            {
                host.HostServer(4, port);
                Guid assetId = Guid.NewGuid();
                var prefab = NetTest.NewPrefab("Lamp", assetId);
                host.RegisterPrefab(prefab);
                late.RegisterPrefab(prefab);

                var hostLamp = (NetTestBehaviour)host.InstantiateNetworkPrefab(prefab.gameObject, Vector3.zero);
                uint id = hostLamp.networkObject.GetNetworkID();
                // Of the two RPCs sent before anyone joins, only the AllBuffered one is expected
                // to be replayed to a later joiner.
                hostLamp.networkObject.SendRPC(hostLamp.RPC_BUFFERED, RPCRecievers.AllBuffered, 7u);
                hostLamp.networkObject.SendRPC(hostLamp.RPC_TO_ALL, RPCRecievers.All, 1);
                // The host's own copy runs the buffered RPC at once, as it does for All.
                Assert.Equal(1, hostLamp.Count("buffered:7"));

                late.JoinServer("127.0.0.1", port);
                NetTestBehaviour lateLamp = null;
                // The condition needs both the spawn and the replayed "buffered:7" on the late
                // client; the lambda sets lateLamp as it checks.
                Assert.True(NetTest.Pump(() => (lateLamp = late.FindNetworkBehaviour<NetTestBehaviour>(id)) != null && lateLamp.Count("buffered:7") == 1));
                // The plain All RPC was sent before the join, so it must not reach the late
                // client.
                Assert.Equal(0, lateLamp.Count("all:1"));
                Assert.Empty(NetTest.Errors);
            }
            finally
            {
                NetTest.Shutdown(late, host);
            }
        }
    }
}
