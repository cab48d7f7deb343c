/*
 * Hosts a lobby through the Steam P2P manager, searches for it with the same filter, and checks
 * that the one result carries the host's name. The lobby list arrives through onLobbiesUpdated.
 * The finally block tears the session down whether or not an assertion failed.
 */
using System.Collections.Generic;
using HawkNetworking;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Game.Tests.Networking
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so sessions sharing process-wide
    /// network state never overlap.
    /// </summary>
    [Collection("Networking")]
    public class SteamTransportTests
    {
        [Fact]
        public void SteamHostOpensALobbyThatALobbySearchFinds()
        {
            EngineLoop.Reset();
            NetTest.CaptureErrors();
            SteamClient.Init(480);
            var gameObject = new GameObject("SteamHost");
            var host = gameObject.AddComponent<SteamP2PNetworkManager>();
            List<HawkLobby> found = null;
            host.onLobbiesUpdated += lobbies => found = lobbies;
            try
            {
                host.EnableServerFilter("Sandbox");
                host.HostServer(4);
                host.SetServerName(host.GetMyPlayerName());

                Assert.True(host.IsServer());
                Assert.NotNull(host.GetLobby());
                Assert.True(host.GetMe().IsHost && host.GetMe().Me);
                Assert.True(NetTest.Pump(() => host.GetPlayers().Count == 1));

                host.RequestLobbies("Sandbox");
                // No frames are pumped after RequestLobbies, so the handler must already have run
                // by the time the call returns.
                Assert.NotNull(found);
                Assert.Single(found);
                Assert.Equal(SteamClient.Name, found[0].GetLobbyName());
                Assert.Empty(NetTest.Errors);
            }
            finally
            {
                host.Disconnect();
                Assert.Null(host.GetLobby());
                SteamClient.Shutdown();
                NetTest.Shutdown();
            }
        }
    }
}
