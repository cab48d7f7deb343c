/*
 * Carries the session over Steam lobbies and P2P packets. The host creates a lobby. A joining
 * client enters it and sends a Hello control packet to the lobby owner, who accepts the P2P
 * session and adds a SteamConnection. Update reads control packets before data packets.
 * steamConnections maps each sender's SteamId to its connection, and data from an unmapped sender
 * is dropped. Lobby data, visibility and joinability are pushed to the lobby only while hosting.
 * Disconnect says goodbye to every mapped connection, leaves the lobby and raises OnDisconnect
 * only if a session was active.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// A connection to a Steam user.
    /// </summary>
    public class SteamConnection : HawkConnection
    {
        /// <summary>
        /// Both the P2P send address and the key into steamConnections.
        /// </summary>
        public SteamId steamId;
    }

    /// <summary>
    /// Transport over Steam: the host creates a lobby and players join it; messages travel as
    /// Steam P2P packets between the lobby owner and each member. Channel 0 carries messages,
    /// channel 1 the session control (a member says hello on joining and goodbye on leaving).
    /// Lobby data holds the server data, and the enabled server filters as "1".
    /// </summary>
    public class SteamP2PNetworkManager : HawkNetworkManager
    {
        private const int ChannelData = 0;
        private const int ChannelControl = 1;
        private const byte ControlHello = 1;
        private const byte ControlGoodbye = 2;

        /// <summary>
        /// Null outside a session; set once a lobby is created or joined.
        /// </summary>
        private Lobby? lobby;
        private bool bServer;
        private bool bConnected;
        private int maxPlayers = 1;
        /// <summary>
        /// Set on a client only; it is the lobby owner's connection.
        /// </summary>
        private SteamConnection hostConnection;

        /// <summary>
        /// On the host this holds each member that said hello; on a client it holds only the host.
        /// The local player's own connection is never stored here.
        /// </summary>
        private readonly Dictionary<ulong, SteamConnection> steamConnections = new Dictionary<ulong, SteamConnection>();
        private readonly Dictionary<string, string> serverData = new Dictionary<string, string>();
        /// <summary>
        /// Filters that were enabled. ClearServerFilters sets each of them back to "0".
        /// </summary>
        private readonly HashSet<string> serverFilters = new HashSet<string>();

        public Lobby? GetLobby()
        {
            return lobby;
        }

        public override HawkConnection CreateFakeConnection()
        {
            // Every connection created by the base class is a SteamConnection and can therefore
            // carry a steamId.
            return new SteamConnection();
        }

        /// <summary>
        /// Being async void, the method returns at the first await. OnServerCreated or
        /// OnServerBindFailed is raised later, when the lobby request completes.
        /// </summary>
        public override async void HostServer(int maxPlayers)
        {
            if (IsConnected())
            {
                return;
            }

            if (!SteamClient.IsValid)
            {
                ErrorOccured(HawkSocketError.Error, SteamP2PError.Offline, "Steam is not running", 0);
                OnServerBindFailed();
                return;
            }

            this.maxPlayers = maxPlayers;
            Lobby? created = await SteamMatchmaking.CreateLobbyAsync(maxPlayers);
            if (created == null)
            {
                ErrorOccured(HawkSocketError.Error, SteamP2PError.UnknownError, "Could not create a lobby", 0);
                OnServerBindFailed();
                return;
            }

            lobby = created;
            bServer = true;
            // Server data set before hosting is copied into the lobby now, because SetServerData
            // writes to the lobby only while hosting.
            foreach (var pair in serverData)
            {
                lobby.Value.SetData(pair.Key, pair.Value);
            }

            OnServerCreated();

            // The host's own connection is not put in steamConnections, so goodbyes and data
            // lookups skip it.
            SteamConnection connectionToSelf = (SteamConnection)CreateFakeConnection();
            connectionToSelf.steamId = SteamClient.SteamId;
            connectionToSelf.Id = 0;
            connectionToSelf.IsHost = true;
            connectionToSelf.Me = true;
            OnPlayerConnected(connectionToSelf);
        }

        /// <summary>
        /// Steam joins go through JoinLobby.
        /// </summary>
        public override void JoinServer()
        {
        }

        public async void JoinLobby(Lobby lobbyToJoin)
        {
            if (IsConnected())
            {
                return;
            }

            if (!SteamClient.IsValid)
            {
                ErrorOccured(HawkSocketError.Error, SteamP2PError.Offline, "Steam is not running", 0);
                return;
            }

            // Raised before the await, while the lobby join is still in progress.
            OnJoining();

            RoomEnter enter = await lobbyToJoin.Join();
            if (enter != RoomEnter.Success)
            {
                // The RoomEnter code is passed on as the numeric error code.
                OnFailedToConnect("Could not join the lobby (" + enter + ")", SteamP2PError.P2PFailed, (int)enter);
                return;
            }

            lobby = lobbyToJoin;
            bConnected = true;

            SteamConnection connectionToSelf = (SteamConnection)CreateFakeConnection();
            connectionToSelf.steamId = SteamClient.SteamId;
            // Id -1 marks the client's own player, kept in me rather than announced.
            connectionToSelf.Id = -1;
            connectionToSelf.Me = true;
            connectionToSelf.Name = GetMyPlayerName();
            me = connectionToSelf;

            hostConnection = (SteamConnection)CreateFakeConnection();
            // The lobby owner is treated as the host, and only its packets are accepted.
            hostConnection.steamId = lobbyToJoin.Owner.Id;
            hostConnection.Id = 0;
            hostConnection.IsHost = true;
            // On a client this is the only entry, so data packets from anyone else are dropped.
            steamConnections[hostConnection.steamId.Value] = hostConnection;

            // The host creates this client's connection when the Hello arrives.
            SteamNetworking.SendP2PPacket(hostConnection.steamId, new[] { ControlHello }, 1, ChannelControl, P2PSend.Reliable);
            OnPlayerConnected(hostConnection);
        }

        protected override void Update()
        {
            // Nothing is read during an offline session.
            if (IsConnected() && !bOffline)
            {
                // Control packets come first, so a new member's Hello creates its connection
                // before its data in the same frame is read.
                ReadControlPackets();
                ReadDataPackets();
            }

            base.Update();
        }

        private void ReadControlPackets()
        {
            while (SteamNetworking.IsP2PPacketAvailable(ChannelControl))
            {
                P2Packet? packet = SteamNetworking.ReadP2PPacket(ChannelControl);
                // Packets that failed to read or are empty carry no control byte and are skipped.
                if (packet == null || packet.Value.Data.Length == 0)
                {
                    continue;
                }

                SteamId sender = packet.Value.SteamId;
                byte control = packet.Value.Data[0];
                steamConnections.TryGetValue(sender.Value, out var connection);

                // A Hello is honoured only on the host and only from an unmapped sender, so a
                // repeated Hello is ignored.
                if (control == ControlHello && bServer && connection == null)
                {
                    SteamNetworking.AcceptP2PSessionWithUser(sender);
                    connection = (SteamConnection)CreateFakeConnection();
                    connection.steamId = sender;
                    // The id is the map size plus one before insertion: the first member gets 1,
                    // the second 2.
                    connection.Id = steamConnections.Count + 1;
                    steamConnections[sender.Value] = connection;
                    OnPlayerConnected(connection);
                }
                else if (control == ControlGoodbye && connection != null)
                {
                    // The sender is removed before OnPlayerDisconnected, so the override does not
                    // send a goodbye back.
                    steamConnections.Remove(sender.Value);
                    OnPlayerDisconnected(connection);
                }
            }
        }

        private void ReadDataPackets()
        {
            // IsConnected is checked again on each pass because a message handler may disconnect.
            while (IsConnected() && SteamNetworking.IsP2PPacketAvailable(ChannelData))
            {
                P2Packet? packet = SteamNetworking.ReadP2PPacket(ChannelData);
                // Packets from unmapped senders are still read, which drains them, and then
                // discarded.
                if (packet != null && steamConnections.TryGetValue(packet.Value.SteamId.Value, out var connection))
                {
                    OnMessageRecieved(connection, new ArraySegment<byte>(packet.Value.Data));
                }
            }
        }

        protected override void DoSend(HawkDeliveryMethod deliveryMethod, HawkConnection receiver, byte[] data, int length)
        {
            if (receiver is SteamConnection steamConnection)
            {
                // Everything that is not Reliable is sent Unreliable, with no size check.
                P2PSend sendType = deliveryMethod == HawkDeliveryMethod.Reliable ? P2PSend.Reliable : P2PSend.Unreliable;
                // A failed send is reported as a warning and the session continues.
                if (!SteamNetworking.SendP2PPacket(steamConnection.steamId, data, length, ChannelData, sendType))
                {
                    ErrorOccured(HawkSocketError.Warning, SteamP2PError.P2PFailed, "Failed to send to " + steamConnection.steamId, 0);
                }
            }
        }

        /// <summary>
        /// A player the host drops is told goodbye and its P2P session is closed.
        /// </summary>
        protected override void OnPlayerDisconnected(HawkConnection connection)
        {
            // Acts only on the host, for a remote connection that is still mapped. Remove both
            // tests and unmaps it, so one the member already left is skipped.
            if (bServer && connection is SteamConnection steamConnection && !connection.Me && steamConnections.Remove(steamConnection.steamId.Value))
            {
                SteamNetworking.SendP2PPacket(steamConnection.steamId, new[] { ControlGoodbye }, 1, ChannelControl, P2PSend.Reliable);
                SteamNetworking.CloseP2PSessionWithUser(steamConnection.steamId);
            }

            base.OnPlayerDisconnected(connection);
        }

        public override void Disconnect()
        {
            bool bWasActive = bServer || bConnected || bOffline;

            // On a client this reaches the host; on the host it reaches every member.
            foreach (var connection in steamConnections.Values)
            {
                SteamNetworking.SendP2PPacket(connection.steamId, new[] { ControlGoodbye }, 1, ChannelControl, P2PSend.Reliable);
                SteamNetworking.CloseP2PSessionWithUser(connection.steamId);
            }
            steamConnections.Clear();

            if (lobby != null)
            {
                // Leaving the lobby also ends the hosting, or the membership, on Steam's side.
                lobby.Value.Leave();
                lobby = null;
            }

            bServer = false;
            bConnected = false;
            hostConnection = null;

            if (bWasActive)
            {
                OnDisconnect();
            }
        }

        public override bool IsServer()
        {
            return bServer || base.IsServer();
        }

        public override bool IsConnected()
        {
            return bServer || bConnected || base.IsConnected();
        }

        public override string GetMyPlayerName()
        {
            // "Player" is the fallback name when Steam is not running.
            return SteamClient.IsValid ? SteamClient.Name : "Player";
        }

        public override int GetMaxPlayerCount()
        {
            return IsServer() ? maxPlayers : serverInformation.maxPlayers;
        }

        public override void InviteOverlay()
        {
            if (lobby != null)
            {
                SteamFriends.OpenGameInviteOverlay(lobby.Value.Id);
            }
        }

        /// <summary>
        /// Finds the public, joinable lobbies whose enabled filters include every given filter.
        /// </summary>
        public override async void RequestLobbies(params string[] filters)
        {
            LobbyQuery query = SteamMatchmaking.LobbyList;
            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    // Each filter narrows the query to lobbies whose data has that key set to "1".
                    query = query.WithKeyValue(filter, "1");
                }
            }

            Lobby[] found = await query.RequestAsync();
            var lobbies = new List<HawkLobby>();
            if (found != null)
            {
                foreach (var steamLobby in found)
                {
                    // A fresh local per iteration, so each lambda joins its own lobby.
                    var foundLobby = steamLobby;
                    // The join happens only when the HawkLobby's action is invoked.
                    var hawkLobby = new HawkLobby(() => JoinLobby(foundLobby));
                    foreach (var pair in foundLobby.Data)
                    {
                        hawkLobby.SetData(pair.Key, pair.Value);
                    }
                    lobbies.Add(hawkLobby);
                }
            }

            OnLobbiesUpdated(lobbies);
        }

        public override void EnableServerFilter(string filter)
        {
            serverFilters.Add(filter);
            SetServerData(filter, "1");
        }

        public override void DisableServerFilter(string filter)
        {
            // The filter stays in serverFilters, so ClearServerFilters will set it to "0" again.
            SetServerData(filter, "0");
        }

        public override void ClearServerFilters()
        {
            foreach (var filter in serverFilters)
            {
                SetServerData(filter, "0");
            }
        }

        public override void SetServerData(string key, string data)
        {
            serverData[key] = data;
            // The value is always stored locally, but reaches the lobby only while hosting. Values
            // stored earlier are copied when HostServer creates the lobby.
            if (lobby != null && bServer)
            {
                lobby.Value.SetData(key, data);
            }
        }

        public override void SetPublicType(HawkPublicType publicType)
        {
            // The base type is updated first; the lobby's visibility changes only while hosting.
            base.SetPublicType(publicType);

            if (lobby != null && bServer)
            {
                switch (publicType)
                {
                    case HawkPublicType.Public:
                        lobby.Value.SetPublic();
                        break;
                    case HawkPublicType.FriendsOnly:
                        lobby.Value.SetFriendsOnly();
                        break;
                    // Any other type makes the lobby private.
                    default:
                        lobby.Value.SetPrivate();
                        break;
                }
            }
        }

        protected override void OnJoinableChanged(bool bJoinable)
        {
            if (lobby != null && bServer)
            {
                lobby.Value.SetJoinable(bJoinable);
            }
        }

        public override bool IsOnlineAvaliable()
        {
            // Online play needs a running Steam client.
            return SteamClient.IsValid;
        }
    }
}
