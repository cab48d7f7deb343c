/*
 * Checks the session lifecycle between a host and its clients. The first test covers hosting,
 * joining, the host's accept and connect events, the server information a client sees, and a
 * disconnect seen on both sides. The second has a host at its player limit reject one more client.
 * Event handlers are attached before HostServer and JoinServer so that no event raised during
 * setup is missed.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using Xunit;

namespace Game.Tests.Networking
{
    [Collection("Networking")]
    public class SessionTests
    {
        [Fact]
        public void HostAcceptsClientWithItsInfoAndBothSeeTheDisconnect()
        {
            EngineLoop.Reset();
            NetTest.CaptureErrors();
            // These lists and flags are filled by the manager events attached below and read after
            // pumping.
            var connected = new List<HawkConnection>();
            var accepted = new List<HawkConnection>();
            var disconnected = new List<HawkConnection>();
            bool clientConnected = false;
            bool clientDisconnected = false;

            ushort port = NetTest.FreePort();
            var host = NetTest.NewManager("Host", "HostPlayer");
            var client = NetTest.NewManager("Client", "ClientPlayer");
            host.onPlayerConnected += c => connected.Add(c);
            host.onPlayerAccepted += c => accepted.Add(c);
            host.onPlayerDisconnected += c => disconnected.Add(c);
            client.onConnect += () => clientConnected = true;
            client.onDisconnect += () => clientDisconnected = true;
            try
            {
                // The limit of 3 is checked later from the client side through
                // GetServerInformation.
                host.HostServer(3, port);
                Assert.True(host.IsServer());
                Assert.True(host.GetMe().IsHost && host.GetMe().Me);

                client.JoinServer("127.0.0.1", port);
                // Pump returns once the client's onConnect has fired; the host's accept events are
                // expected to have been raised by then.
                Assert.True(NetTest.Pump(() => clientConnected));

                // The host accepts its own connection first, then the client's.
                Assert.Equal(2, accepted.Count);
                // The host's own connection is accepted first, so the host counts itself as a
                // player and the count is 2.
                Assert.True(accepted[0].Me);
                Assert.Equal("HostPlayer", accepted[0].Name);
                HawkConnection remote = accepted[1];
                Assert.Equal("ClientPlayer", remote.Name);
                // onPlayerConnected and onPlayerAccepted raise the same connection object for the
                // client.
                Assert.Contains(remote, connected);
                Assert.Equal(2, host.GetPlayers().Count);
                Assert.False(client.IsServer());
                Assert.Equal(3, client.GetServerInformation().maxPlayers);
                Assert.True(client.GetHost().IsHost);

                client.Disconnect();
                // The client's onDisconnect fires during Disconnect itself with no pumping. The
                // host learns of it only over the network, so that side is pumped.
                Assert.True(clientDisconnected);
                Assert.True(NetTest.Pump(() => disconnected.Count == 1));
                // The host reports the same connection it accepted earlier, leaving only itself in
                // the list.
                Assert.Same(remote, disconnected[0]);
                Assert.Single(host.GetPlayers());
                Assert.Empty(NetTest.Errors);
            }
            finally
            {
                NetTest.Shutdown(client, host);
            }
        }

        [Fact]
        public void HostAtItsPlayerLimitKicksTheNextClient()
        {
            EngineLoop.Reset();
            NetTest.CaptureErrors();
            // With a limit of 2, the host and the first client already fill the server.
            var (host, client, port) = NetTest.HostAndJoin(maxPlayers: 2);
            var late = NetTest.NewManager("LateClient", "LatePlayer");
            bool lateDisconnected = false;
            late.onDisconnect += () => lateDisconnected = true;
            try
            {
                late.JoinServer("127.0.0.1", port);
                // The late client is expected to be disconnected within 8000 ms instead of
                // joining.
                Assert.True(NetTest.Pump(() => lateDisconnected, 8000));
                Assert.False(late.IsConnected());
                // The host drops the late connection once its kick is out; the first client stays.
                Assert.True(NetTest.Pump(() => host.GetCurrentPlayerCount() == 2 && host.GetPlayers().Count == 2));
                // No player named LatePlayer remains, and the first client is still connected.
                Assert.DoesNotContain(host.GetPlayers(), p => p.Name == "LatePlayer");
                Assert.True(client.IsConnected());
                Assert.Empty(NetTest.Errors);
            }
            finally
            {
                // All three managers are shut down, the late client first.
                NetTest.Shutdown(late, client, host);
            }
        }
    }
}
