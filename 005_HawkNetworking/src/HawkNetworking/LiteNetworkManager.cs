/*
 * Carries the session over LiteNetLib UDP sockets. HostServer binds a NetManager on a port and
 * registers the host's own connection with id 0; JoinServer opens a client socket and connects to
 * one address. CreateNetManager wires the listener events, and Update drains them with PollEvents,
 * so connect, receive and disconnect handlers all run inside Update. Each remote peer gets a
 * HawkConnection stored in two dictionaries, peer to connection and back, which DoSend and the
 * receive path use to translate between the two. Disconnect stops the socket, clears both maps and
 * raises OnDisconnect only when a session was active.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// Transport over UDP with LiteNetLib: the host listens on a port, clients connect to an
    /// address and port. Reliable messages go reliable-ordered, unreliable ones unreliable (or
    /// reliable-ordered when larger than one datagram). Events are polled in Update. There are no
    /// lobbies: RequestLobbies reports an empty list.
    /// </summary>
    public class LiteNetworkManager : HawkNetworkManager
    {
        /// <summary>
        /// A client presents this key when it connects, and the host accepts only requests carrying
        /// exactly this key.
        /// </summary>
        private const string ConnectionKey = "HawkNetworking";
        public const ushort DefaultPort = 7777;

        /// <summary>
        /// The name this player reports to the host.
        /// </summary>
        [SerializeField]
        public string playerName = Environment.UserName;

        /// <summary>
        /// A new listener is made by each CreateNetManager call, so handlers from an earlier
        /// session are not attached to the new NetManager.
        /// </summary>
        private EventBasedNetListener listener;
        private NetManager netManager;
        /// <summary>
        /// Set only after the host socket binds, and cleared by Disconnect; bConnected is the
        /// client's equivalent, set when the host peer connects.
        /// </summary>
        private bool bServer;
        private bool bConnected;
        /// <summary>
        /// Used by GetMaxPlayerCount only while hosting; a client reads the limit from
        /// serverInformation instead.
        /// </summary>
        private int maxPlayers = 1;
        private string address = "127.0.0.1";
        private ushort port = DefaultPort;
        /// <summary>
        /// Ids for clients accepted by the host start at 1 because 0 is the host's own connection.
        /// Each CreateNetManager resets it, so the first two clients of every session get 1 and 2.
        /// </summary>
        private int nextConnectionId = 1;

        /// <summary>
        /// Kept in step with connectionPeers: OnPeerConnected adds to both maps, while RemovePeer
        /// and Disconnect remove from both.
        /// </summary>
        private readonly Dictionary<NetPeer, HawkConnection> peerConnections = new Dictionary<NetPeer, HawkConnection>();
        private readonly Dictionary<HawkConnection, NetPeer> connectionPeers = new Dictionary<HawkConnection, NetPeer>();
        /// <summary>
        /// Stored only locally and read back through GetServerData.
        /// </summary>
        private readonly Dictionary<string, string> serverData = new Dictionary<string, string>();

        public override void HostServer(int maxPlayers)
        {
            // Uses the port field, which is DefaultPort until a HostServer or JoinServer call
            // passes another one.
            HostServer(maxPlayers, port);
        }

        public void HostServer(int maxPlayers, ushort port)
        {
            // Ignored while already hosting or joined.
            if (IsConnected())
            {
                return;
            }

            this.maxPlayers = maxPlayers;
            this.port = port;

            CreateNetManager();
            // On failure netManager is dropped, so a later HostServer or JoinServer can create a
            // fresh one.
            if (!netManager.Start(port))
            {
                Debug.LogError("LiteNetworkManager: cannot listen on port " + port);
                netManager = null;
                OnServerBindFailed();
                return;
            }

            // Set before OnServerCreated, so IsServer and IsConnected already report true inside
            // its handlers.
            bServer = true;
            OnServerCreated();

            // The host's own connection has no peer and is in neither map, so DoSend to it finds
            // nothing and returns.
            HawkConnection connectionToSelf = CreateFakeConnection();
            connectionToSelf.Id = 0;
            connectionToSelf.IsHost = true;
            connectionToSelf.Me = true;
            OnPlayerConnected(connectionToSelf);
        }

        public override void JoinServer()
        {
            JoinServer(address, port);
        }

        public void JoinServer(string address, ushort port)
        {
            // A non-null netManager also blocks the call: a join still connecting already has its
            // socket open.
            if (IsConnected() || netManager != null)
            {
                return;
            }

            this.address = address;
            this.port = port;

            CreateNetManager();
            // Start with no port binds any free local port, because a client only needs an
            // outgoing socket.
            if (!netManager.Start())
            {
                netManager = null;
                ErrorOccured(HawkSocketError.Error, null, "LiteNetworkManager: cannot open a socket", 0);
                return;
            }

            OnJoining();
            // The outcome arrives later, during PollEvents, as PeerConnected or PeerDisconnected.
            netManager.Connect(address, port, ConnectionKey);
        }

        private void CreateNetManager()
        {
            listener = new EventBasedNetListener();
            listener.ConnectionRequestEvent += OnConnectionRequest;
            listener.PeerConnectedEvent += OnPeerConnected;
            listener.PeerDisconnectedEvent += OnPeerDisconnected;
            listener.NetworkReceiveEvent += OnNetworkReceive;
            listener.NetworkErrorEvent += OnNetworkError;

            netManager = new NetManager(listener);
            // With AutoRecycle the packet reader is reused once the receive handler returns, which
            // is why OnNetworkReceive copies the bytes out.
            netManager.AutoRecycle = true;
            nextConnectionId = 1;
        }

        private void OnConnectionRequest(ConnectionRequest request)
        {
            // Only a host admits peers; a client refuses every incoming request.
            if (bServer)
            {
                request.AcceptIfKey(ConnectionKey);
            }
            else
            {
                request.Reject();
            }
        }

        private void OnPeerConnected(NetPeer peer)
        {
            HawkConnection connection = CreateFakeConnection();
            if (bServer)
            {
                // Clients are numbered in the order they connect, for example 1, 2, 3.
                connection.Id = nextConnectionId++;
            }
            else
            {
                // A client's only peer is the host.
                bConnected = true;
                // The client's only peer is the host, and it receives the same id 0 that the host
                // uses for itself.
                connection.Id = 0;
                connection.IsHost = true;

                HawkConnection connectionToSelf = CreateFakeConnection();
                // Id -1 marks the client's own player. It is kept in me rather than passed to
                // OnPlayerConnected, and it has no peer.
                connectionToSelf.Id = -1;
                connectionToSelf.Me = true;
                connectionToSelf.Name = GetMyPlayerName();
                me = connectionToSelf;
            }

            // Both maps are filled before OnPlayerConnected, so its handlers can send to the new
            // connection straight away.
            peerConnections[peer] = connection;
            connectionPeers[connection] = peer;
            OnPlayerConnected(connection);
        }

        private void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
        {
            // A connect to an address that does not resolve reports its disconnect with no peer.
            if (peer != null && peerConnections.TryGetValue(peer, out var connection))
            {
                // The connection is removed from the maps first, so the OnPlayerDisconnected
                // override finds no peer and does not disconnect a peer that is already gone.
                RemovePeer(connection);
                OnPlayerDisconnected(connection);
                return;
            }

            // Only a client that is still waiting for its first connection gets here. Known peers
            // returned above, and a host ignores unknown ones.
            if (!bServer && !bConnected && netManager != null)
            {
                // Never got connected: the client is reset and told, as a failed lobby join is.
                Disconnect();
                // Disconnect runs first; because netManager is still set, it also raises
                // OnDisconnect. The client is therefore idle before OnFailedToConnect handlers
                // run.
                OnFailedToConnect("Could not connect to " + address + ":" + port + " (" + disconnectInfo.Reason + ")", disconnectInfo.Reason, (int)disconnectInfo.SocketErrorCode);
            }
        }

        private void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
        {
            if (peerConnections.TryGetValue(peer, out var connection))
            {
                // The bytes are copied out because the reader is recycled after this handler
                // returns.
                byte[] data = reader.GetRemainingBytes();
                OnMessageRecieved(connection, new ArraySegment<byte>(data));
            }
        }

        private void OnNetworkError(System.Net.IPEndPoint endPoint, System.Net.Sockets.SocketError socketError)
        {
            // Socket errors are reported only as warnings and do not end the session.
            ErrorOccured(HawkSocketError.Warning, socketError, "LiteNetworkManager: socket error " + socketError + " from " + endPoint, (int)socketError);
        }

        private void RemovePeer(HawkConnection connection)
        {
            // A connection with no peer, such as the local player's own, is left untouched.
            if (connectionPeers.TryGetValue(connection, out var peer))
            {
                connectionPeers.Remove(connection);
                peerConnections.Remove(peer);
            }
        }

        /// <summary>
        /// A player the host drops (kicked, timed out, refused) is also disconnected on the wire.
        /// </summary>
        protected override void OnPlayerDisconnected(HawkConnection connection)
        {
            // This runs only on the host and only while the peer is still mapped. A peer that
            // dropped by itself was already removed in OnPeerDisconnected.
            if (bServer && connectionPeers.TryGetValue(connection, out var peer))
            {
                RemovePeer(connection);
                netManager?.DisconnectPeer(peer);
            }

            base.OnPlayerDisconnected(connection);
        }

        protected override void DoSend(HawkDeliveryMethod deliveryMethod, HawkConnection receiver, byte[] data, int length)
        {
            // A null receiver, or one without a peer such as the local player's own connection,
            // sends nothing.
            if (receiver == null || !connectionPeers.TryGetValue(receiver, out var peer))
            {
                return;
            }

            DeliveryMethod method = DeliveryMethod.ReliableOrdered;
            // An unreliable message goes unreliable only if it fits in one datagram. LiteNetLib
            // does not fragment unreliable sends, so a larger message falls back to
            // reliable-ordered.
            if (deliveryMethod == HawkDeliveryMethod.Unreliable && length <= peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable))
            {
                method = DeliveryMethod.Unreliable;
            }

            // Only the first length bytes are sent, so the buffer may be larger than the message.
            peer.Send(data, 0, length, method);
        }

        protected override void Update()
        {
            // Network events are delivered before base.Update runs in the same frame.
            netManager?.PollEvents();
            base.Update();
        }

        public override void Disconnect()
        {
            // bOffline comes from the base class, so an offline session also counts as active
            // here.
            bool bWasActive = netManager != null || bOffline;

            var stopping = netManager;
            // The fields are reset before the socket stops, so the state already reads as
            // disconnected when OnDisconnect runs.
            netManager = null;
            bServer = false;
            bConnected = false;
            peerConnections.Clear();
            connectionPeers.Clear();

            if (stopping != null)
            {
                // Stop(true) sends disconnect messages to connected peers before closing the
                // socket.
                stopping.Stop(true);
            }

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
            return playerName;
        }

        public override int GetMaxPlayerCount()
        {
            // A client takes the host's limit from serverInformation.
            return IsServer() ? maxPlayers : serverInformation.maxPlayers;
        }

        public override void RequestLobbies(params string[] filters)
        {
            // There is no lobby listing, so callers get an empty list immediately.
            OnLobbiesUpdated(new List<HawkLobby>());
        }

        public override void EnableServerFilter(string filter)
        {
        }

        public override void DisableServerFilter(string filter)
        {
        }

        public override void ClearServerFilters()
        {
        }

        public override void SetServerData(string key, string data)
        {
            // Stored locally only; this class does not send it anywhere.
            serverData[key] = data;
        }

        public string GetServerData(string key)
        {
            return serverData.TryGetValue(key, out var value) ? value : null;
        }

        public override bool IsOnlineAvaliable()
        {
            return true;
        }

        public ushort GetPort()
        {
            return port;
        }
    }
}
