/*
 * Represents one networked object. It registers RPC handlers by index, sends RPC, ownership and
 * destroy messages tagged with its network id through the network manager as message type 4, and
 * routes incoming packets back to those handlers. On the server it checks RPCs from clients and
 * relays them to the other peers. It also stores reliable buffered RPCs for each RPC id and
 * replays them to players who join later. Only the server assigns ownership; clients request it
 * and learn their status from owner messages. Release nulls the shared collections and events.
 */
using UnityEngine;

using System.Collections.Generic;
using System;

namespace HawkNetworking
{
    public partial class HawkNetworkObject
    {
        /// <summary>
        /// HandleMessage uses these ids to tell RPC, ownership and destroy payloads apart on the
        /// receiving side.
        /// </summary>
        private const byte Messageid_RPC = 1;
        private const byte Messageid_Owner = 2;
        private const byte Messageid_Destroy = 3;

        /// <summary>
        /// Static counter shared by every instance; only the locally-creating constructor reads it,
        /// post-incrementing, so the first such object gets 0, the next 1, and so on.
        /// </summary>
        private static uint UniqueNetworkID = 0;

        uint networkid;
        int unqiueSceneCode;
        HawkNetworkBehaviour networkBehaviour;
        /// <summary>
        /// -1 marks an object that is not a scene object; see IsSceneNetworkObject.
        /// </summary>
        int originalSceneHashCode = -1;
        HawkNetworkManager networkManager;

        /// <summary>
        /// The position in this list is the RPC id that RegisterRPC returns. Incoming ids are
        /// looked up here, so an id reaches the matching callback only when the receiving peer
        /// registered the same handlers in the same order.
        /// </summary>
        List<RPCCallbackData> rpcCallbacks = new List<RPCCallbackData>();

        /// <summary>
        /// Reused for every invocation; InvokeRPC sets only its sender before a callback runs.
        /// </summary>
        HawkRPCInfo rpcInfoCache;
        HawkConnection owner;
        bool bIsOwner;

        /// <summary>
        /// Kept so that a new delayed Destroy, or an immediate one, can stop the pending timer.
        /// </summary>
        Coroutine destoryCoroutine;

        /// <summary>
        /// Built once in each constructor, so InvokeRPC passes the same delegate to Deserialize on
        /// every call.
        /// </summary>
        Action<HawkNetReader> deserializeAction;
        /// <summary>
        /// Server-side store of buffered RPCs, keyed by RPC id, with each list in send order.
        /// OnPlayerAccepted replays them.
        /// </summary>
        Dictionary<byte, List<HawkRPCMessage>> bufferedRPCs = new Dictionary<byte, List<HawkRPCMessage>>();
        /// <summary>
        /// Set by InvokeRPC just before deserialization so InvokeRPC_Internal knows which callback
        /// to run.
        /// </summary>
        int currentRPCIndex;

        public HawkAction<bool> ownershipChanged = new HawkAction<bool>();
        public HawkAction<HawkNetworkObject> onDestroy = new HawkAction<HawkNetworkObject>();
        bool bDestroyed;
        bool bReleased;

        /// <summary>
        /// Overwritten by each packet that HandleMessage_RPC decodes.
        /// </summary>
        HawkRPCMessage rpcMessageCache;

        /// <summary>
        /// For objects created on this peer: takes the next id from the static counter and makes
        /// the local connection the owner. The chained constructor runs first, so these assignments
        /// follow the common setup.
        /// </summary>
        public HawkNetworkObject(HawkNetworkManager networkManager, HawkNetworkBehaviour networkBehaviour) : this(networkManager, networkBehaviour, UniqueNetworkID++)
        {
            bIsOwner = true;
            owner = networkManager.GetMe();
            deserializeAction = InvokeRPC_Internal;
        }

        /// <summary>
        /// The behaviour is not stored here; only its original scene hash is read. Initialize later
        /// attaches the behaviour.
        /// </summary>
        public HawkNetworkObject(HawkNetworkManager networkManager, HawkNetworkBehaviour networkBehaviour, uint networkid)
        {
            this.networkManager = networkManager;
            this.networkid = networkid;
            if (networkBehaviour)
            {
                this.originalSceneHashCode = networkBehaviour.GetOriginalSceneHashCode();
            }

            deserializeAction = InvokeRPC_Internal;
           
        }

        /// <summary>
        /// Builds an object from explicit scene data without a behaviour. Initialize must run
        /// before it has one.
        /// </summary>
        public HawkNetworkObject(HawkNetworkManager networkManager, uint networkid, int unqiueSceneCode, int originalSceneHashCode)
        {
            this.networkManager = networkManager;
            this.networkid = networkid;
            this.unqiueSceneCode = unqiueSceneCode;
            this.originalSceneHashCode = originalSceneHashCode;

            deserializeAction = InvokeRPC_Internal;
        }

        ~HawkNetworkObject()
        {
        }

        /// <summary>
        /// Runs only once, because IsInitialized checks for a behaviour. Overwrites the scene code
        /// and hash with the behaviour's values, then tells the manager, if there is one, that the
        /// object is ready.
        /// </summary>
        public void Initialize(HawkNetworkBehaviour networkBehaviour)
        {
            if (IsInitialized())
            {
                return;
            }

            this.networkBehaviour = networkBehaviour;
            this.unqiueSceneCode = networkBehaviour.GetUniqueSceneCode();
            this.originalSceneHashCode = networkBehaviour.GetOriginalSceneHashCode();

           networkManager?.NetworkObjectInitialized(this);
        }

        /// <summary>
        /// After this runs, ReceivePacket, ClearBuffered, the receiver-based SendRPC_Internal and
        /// OnPlayerAccepted return early through bReleased, because the collections and events are
        /// set to null.
        /// </summary>
        public void Release()
        {
            if (bReleased)
            {
                return;
            }

            bufferedRPCs.Clear();
            bufferedRPCs = null;

            rpcCallbacks.Clear();
            rpcCallbacks = null;

            ownershipChanged = null;
            onDestroy = null;

            this.networkBehaviour = null;
            bReleased = true;
        }

        /// <summary>
        /// One static single-slot array shared by every instance; SendRPCUnreliable(object)
        /// overwrites slot 0 on each call instead of allocating a params array.
        /// </summary>
        private static object[] NonAllocCache = new object[1];

        #region Destroy
        /// <summary>
        /// Server only, and only while a behaviour is attached. Zero seconds, or no coroutine host,
        /// destroys at once. Otherwise any earlier timer is stopped and a new one starts, so only
        /// the latest delay counts.
        /// </summary>
        public void Destroy(float seconds)
        {
            if (IsServer() == false)
            {
                return;
            }

            if(networkBehaviour)
            {
                if (seconds == 0.0)
                {
                    Destroy();
                    return;
                }

                if (!NetworkCoroutine.Instance)
                {
                    Destroy();
                    return;
                }
                if(destoryCoroutine!=null)
                {
                    NetworkCoroutine.Instance.StopCoroutine(destoryCoroutine);
                }
                destoryCoroutine = NetworkCoroutine.Instance.StartCoroutine(NetworkCoroutine.Wait(seconds, () =>
                {
                    // The behaviour may have gone during the wait, so the timer destroys only if
                    // it is still there.
                    if(this!=null && networkBehaviour)
                    {
                        Destroy();
                    }
                }));
            }
        }


        /// <summary>
        /// Server only, and only once: bDestroyed is set before local tear-down, so a repeated call
        /// returns early. The destroy notice goes to all peers with an empty payload; clients act
        /// on it in HandleMessage_Destory.
        /// </summary>
        public void Destroy()
        {
            if (IsServer() == false || bDestroyed)
            {
                return;
            }

            if(destoryCoroutine!=null && NetworkCoroutine.InstanceExists )
            {
                NetworkCoroutine.Instance.StopCoroutine(destoryCoroutine);
            }

            bDestroyed = true;
                
            Destroy_Internal();
            
            HawkSendMessage(Messageid_Destroy, Recievers.All, HawkDeliveryMethod.Reliable, new ArraySegment<byte>(new byte[0]));
        }

        #endregion

        #region RPC

        /// <summary>
        /// Callback for an RPC.
        /// </summary>
        /// <param name="reader">Reader with the packet data.</param>
        /// <param name="info">Info about the RPC, including its sender.</param>
        public delegate void RPCCallback(HawkNetReader reader, HawkRPCInfo info);


        /// <summary>
        /// Callback to validate an RPC Packet
        /// </summary>
        /// <param name="validateInfo">Info about the RPC, including its sender.</param>
        /// <returns>True = Allowed Payload | False = Denied Payload</returns>
        public delegate bool RPCValidateCallback(HawkRPCValidateInfo validateInfo);


        public byte RegisterRPC(RPCCallback rpcCallback)
        {
            return RegisterRPC(rpcCallback, null, RPCValidateMask.None);
        }

        public byte RegisterRPC(RPCCallback rpcCallback, RPCValidateMask validateMask)
        {
            return RegisterRPC(rpcCallback, null, validateMask);
        }
        
        public byte RegisterRPC(RPCCallback rpcCallback, RPCValidateCallback validateCallback)
        {
            return RegisterRPC(rpcCallback, validateCallback, RPCValidateMask.None);
        }

        /// <summary>
        /// The id is the list count before adding, cast to a byte, so the first registration
        /// returns 0 and the second returns 1.
        /// </summary>
        byte RegisterRPC(RPCCallback rpcCallback, RPCValidateCallback validateCallback, RPCValidateMask validateMask)
        {
            byte returnValue = (byte)rpcCallbacks.Count;

            RPCCallbackData data = new RPCCallbackData();
            data.callback = rpcCallback;
            data.validateCallback = validateCallback;
            data.validateMask = validateMask;

            rpcCallbacks.Add(data);


            return returnValue;
        }


        /// <summary>
        /// The sender and index are handed to InvokeRPC_Internal through fields, because
        /// Deserialize passes only a reader to deserializeAction.
        /// </summary>
        public void InvokeRPC(byte rpc, HawkConnection sender, ArraySegment<byte> data)
        {
            rpcInfoCache.sender = sender;
            currentRPCIndex = rpc;

            SerializerDeserializerExtensions.Deserialize(data, deserializeAction);
        }

        /// <summary>
        /// The index is not checked here; HandleMessage_RPC drops out-of-range ids first.
        /// Exceptions from a callback are caught and logged with the game object as context, so
        /// they do not escape to the caller.
        /// </summary>
        void InvokeRPC_Internal(HawkNetReader reader)
        {
            try
            {
                rpcCallbacks[currentRPCIndex].callback(reader, rpcInfoCache);
            }
            catch (Exception e)
            {
                Debug.LogError("Error Invoking RPC on GameObject " + networkBehaviour.gameObject.name + " Message: " + e.ToString(), networkBehaviour.gameObject);
            }

        }
        #endregion


        #region Ownership

        /// <summary>
        /// Server only. Stores the owner and takes bIsOwner from owner.Me; a null owner leaves
        /// bIsOwner as it was. When replicating, both messages are serialized once. The owner is
        /// sent true and every other remote player false, and the local player is skipped. Example:
        /// host, A and B with owner A gives A true and B false, and the host's flag becomes false.
        /// The local ownershipChanged event fires last.
        /// </summary>
        public void AssignOwnership(HawkConnection connection, bool bReplicate = true)
        {
            if (IsServer())
            {
                owner = connection;

                if(owner!=null)
                {
                    bIsOwner = owner.Me;
                }

                if(bReplicate)
                {
                    HawkOwnershipMessage messageOwner = new HawkOwnershipMessage();
                    messageOwner.bIsOwner = true;
                    HawkOwnershipMessage notOwner = new HawkOwnershipMessage();
                    notOwner.bIsOwner = false;

                    ArraySegment<byte> ownerData = messageOwner.SerializeNonAlloc();
                    ArraySegment<byte> notOwnerData = notOwner.SerializeNonAlloc();

                   var players = networkManager.GetPlayers();

                    for (int i = 0; i < players.Count; i++)
                    {
                        var player = players[i];

                        if(player.Me)
                        {
                            continue;
                        }

                        if (player == owner)
                        {
                            HawkSendMessage(Messageid_Owner, player, HawkDeliveryMethod.Reliable, ownerData);
                        }
                        else
                        {
                            HawkSendMessage(Messageid_Owner, player, HawkDeliveryMethod.Reliable, notOwnerData);
                        }
                    }
                }

                ownershipChanged?.Invoke(IsOwner());
                return;
            }

            Debug.LogError("Clients cannot assign ownership only the server can!");
        }
        

        /// <summary>
        /// On the server this assigns ownership to itself directly. A client only sends a request
        /// to the server, which HandleMessage_Owner passes to AssignOwnership(sender). The client's
        /// bIsOwner changes only when the server's reply arrives.
        /// </summary>
        public void TakeOwnership()
        {
            if(IsServer())
            {
                AssignOwnership(networkManager.GetMe());
                return;
            }

            ArraySegment<byte> ownerData = new HawkOwnershipMessage() { bIsOwner = true}.SerializeNonAlloc();
            HawkSendMessage(Messageid_Owner, Recievers.Server, HawkDeliveryMethod.Reliable, ownerData);
        }

        /// <summary>
        /// Drops every buffered message for this id, so players accepted afterwards no longer
        /// receive them.
        /// </summary>
        public void ClearBuffered(byte rpc)
        {
            if(bReleased)
            {
                return;
            }

            bufferedRPCs.Remove(rpc);
        }

        #endregion


        #region RPC Sender

        /// <summary>
        /// The plain overloads send reliably and keep earlier buffered copies. The bClearBuffered
        /// overload can replace them instead.
        /// </summary>
        public void SendRPC(byte rpc, RPCRecievers recievers, params object[] objects) 
        {
            SendRPC_Internal(rpc, false, recievers, HawkDeliveryMethod.Reliable, objects);
        }
        public void SendRPC(byte rpc, bool bClearBuffered, RPCRecievers recievers, params object[] objects)
        {
            SendRPC_Internal(rpc, bClearBuffered, recievers, HawkDeliveryMethod.Reliable, objects);
        }

        public void SendRPCUnreliable(byte rpc, RPCRecievers recievers, params object[] objects)
        {
            SendRPC_Internal(rpc, false, recievers,HawkDeliveryMethod.Unreliable, objects);
        }

        /// <summary>
        /// Avoids a params allocation by using the shared NonAllocCache slot, so the object must be
        /// serialized before the next call reuses the slot.
        /// </summary>
        public void SendRPCUnreliable(byte rpc, RPCRecievers recievers, object nonAllocObject)
        {
            NonAllocCache[0] = nonAllocObject;
            SendRPC_Internal(rpc, false, recievers, HawkDeliveryMethod.Unreliable, NonAllocCache);
        }

        public void SendRPC(byte rpc, HawkConnection connection, params object[] objects)
        {
            SendRPC_Internal(rpc, connection, HawkDeliveryMethod.Reliable, objects);
        }

        public void SendRPCUnreliable(byte rpc, HawkConnection connection, params object[] objects)
        {
            SendRPC_Internal(rpc, connection, HawkDeliveryMethod.Unreliable, objects);
        }

        /// <summary>
        /// Buffering happens only for reliable sends on the server. Those sends have the receiver
        /// value reduced by 6 before the cast to Recievers at the send below. The stored message
        /// gets its own copy of the payload, while the outgoing send keeps the original segment.
        /// bClearBuffered empties an existing list for the id before adding, so only the latest
        /// call is replayed. When no list exists yet, the flag changes nothing.
        /// </summary>
        void SendRPC_Internal(byte rpc, bool bClearBuffered, RPCRecievers recievers,HawkDeliveryMethod delivery, params object[] objects)
        {

            if (bReleased)
            {
                return;
            }

            HawkRPCMessage message = new HawkRPCMessage();
            message.rpc = rpc;

            var payload = objects.SerializeNonAlloc();

           
            message.payload = payload;

            if (recievers == RPCRecievers.OthersBuffered || recievers == RPCRecievers.AllBuffered)
            {
                if (delivery == HawkDeliveryMethod.Reliable)
                {
                    recievers = (RPCRecievers)((byte)recievers - 6);

                    if (IsServer())
                    {
                        message.payload = message.payload.Copy();

                        List<HawkRPCMessage> messages;

                        if (bufferedRPCs.TryGetValue(rpc, out messages))
                        {
                            if (bClearBuffered)
                            {
                                messages.Clear();
                            }
                            messages.Add(message);
                        }
                        else
                        {
                            List<HawkRPCMessage> newList = new List<HawkRPCMessage>();
                            newList.Add(message);
                            bufferedRPCs.Add(rpc, newList);
                        }


                        message.payload = payload;
                    }
                    else
                    {
                        Debug.LogError("Client cannot buffer RPCs");
                    }

                }
                else
                {
                    Debug.LogError("You cannot buffer unreliable rpcs");
                }

            }

            // The RPC message (id plus payload) becomes the payload of an outer Messageid_RPC
            // message built by DoSend.
            var fullBuffer = message.SerializeNonAlloc();
           

            HawkSendMessage(Messageid_RPC, (Recievers)recievers,delivery, fullBuffer);

        }


        /// <summary>
        /// Targets one connection. There is no buffering and no bReleased check on this path.
        /// </summary>
        void SendRPC_Internal(byte rpc, HawkConnection connection, HawkDeliveryMethod delivery, params object[] objects)
        {
            HawkRPCMessage message = new HawkRPCMessage();
            message.rpc = rpc;

            var payload = objects.SerializeNonAlloc();
           
            message.payload = payload;

            var fullBuffer = message.SerializeNonAlloc();


            HawkSendMessage(Messageid_RPC, connection, delivery, fullBuffer);
        }

        #endregion


        #region Sending Messages
        void HawkSendMessage(byte messageid, Recievers recievers, HawkDeliveryMethod delivery, ArraySegment<byte> data)
        {
            DoSend(messageid, recievers, delivery, data);
        }

        /// <summary>
        /// A single connection is expressed as Recievers.Target, with the connection passed on to
        /// DoSend.
        /// </summary>
        void HawkSendMessage(byte messageid, HawkConnection connection, HawkDeliveryMethod delivery, ArraySegment<byte> data)
        {
            DoSend(messageid, Recievers.Target, delivery, data, connection);
        }

        /// <summary>
        /// Wraps the data with this object's network id, the receiver choice and a reliability
        /// flag. A server dispatches by receiver through the manager, and Owner calls GetOwner,
        /// which on the server may first call TakeOwnership. A client always sends to the server,
        /// which reads the recievers field to decide the relay. Receiver values without a case send
        /// nothing.
        /// </summary>
        void DoSend(byte messageid, Recievers recievers, HawkDeliveryMethod delivery,ArraySegment<byte> data, HawkConnection connection = null)
        {
            HawkNetworkObjectLocalMessage localMessage = new HawkNetworkObjectLocalMessage();
            localMessage.messageid = messageid;
            localMessage.payload = data;
            localMessage.networkid = networkid;
            localMessage.recievers = recievers;
            localMessage.bReliable = delivery == HawkDeliveryMethod.Reliable;

            var localMessageData = localMessage.SerializeNonAlloc();

            if (IsServer())
            {
                switch (recievers)
                {
                    case Recievers.All:
                        networkManager.HawkSendMessageAll(delivery, 4, localMessageData);
                        break;

                    case Recievers.Others:
                        networkManager.HawkSendMessageOthers(delivery, 4, localMessageData, null);
                        break;

                    case Recievers.Server:
                        networkManager.HawkSendMessageServer(delivery, 4, localMessageData);
                        break;

                    case Recievers.Owner:
                        networkManager.HawkSendMessage(delivery, 4, localMessageData, GetOwner());
                        break;

                    case Recievers.Target:
                        networkManager.HawkSendMessage(delivery, 4, localMessageData, connection);
                        break;
                    case Recievers.OthersExcept:
                        networkManager.HawkSendMessageOthers(delivery, 4, localMessageData, connection);
                        break;

                    default:
                        break;
                }
            }
            else
            {
                networkManager.HawkSendMessageServer(delivery, 4, localMessageData);

            }
        }

        #endregion

        /// <summary>
        /// Owner-targeted packets are handled by the owner and also by the server, which may need
        /// to forward them. Server-targeted packets are handled only on the server, and everything
        /// else everywhere.
        /// </summary>
        public void ReceivePacket(HawkConnection sender, HawkNetworkObjectLocalMessage packet)
        {
            if(bReleased)
            {
                return;
            }

            switch (packet.recievers)
            {

                case Recievers.Owner:
                    if (IsOwner() || IsServer())
                    {
                        HandleMessage(sender, packet);
                    }

                    break;

                case Recievers.Server:
                    if (IsServer())
                    {
                        HandleMessage(sender, packet);
                    }

                    break;

                default:
                    HandleMessage(sender, packet);
                    break;
            }
           
        }


        void HandleMessage(HawkConnection sender, HawkNetworkObjectLocalMessage localMessage)
        {
            switch (localMessage.messageid)
            {
                case Messageid_RPC:
                    HandleMessage_RPC(sender, localMessage);
                    break;


                case Messageid_Owner:
                    HandleMessage_Owner(sender, localMessage.payload);
                    break;


                case Messageid_Destroy:
                    HandleMessage_Destory(sender, localMessage.payload);
                    break;

                default:
                    Debug.LogError("HawkNetworkObject: Unknown Message " + localMessage.messageid);
                    break;
            }
        }

        /// <summary>
        /// Replays every buffered RPC reliably to the newly accepted connection only. Within one
        /// RPC id the original send order is kept; the order across ids follows Dictionary
        /// enumeration.
        /// </summary>
        public void OnPlayerAccepted(HawkConnection connection)
        {
            if (IsServer())
            {
                if (bReleased)
                {
                    return;
                }

                foreach (var item in bufferedRPCs)
                {
                    for (int i = 0; i < item.Value.Count; i++)
                    {
                        var localMessageData = item.Value[i].SerializeNonAlloc();
                        DoSend(Messageid_RPC, Recievers.Target, HawkDeliveryMethod.Reliable, localMessageData, connection);
                    }
                 

                }
            }
        }

        /// <summary>
        /// The server already ran its tear-down in Destroy, so only clients act on the notice.
        /// </summary>
        private void HandleMessage_Destory(HawkConnection sender, ArraySegment<byte> data)
        {
            if (IsServer())
            {
                return;
            }

            Destroy_Internal();
        }

        /// <summary>
        /// Decodes the RPC and drops ids with no registered callback. For RPCs from remote senders,
        /// the server checks the validate callback first and then the mask. The mask passes if the
        /// Owner bit is set and the sender is the owner, or if the Server bit is set and the sender
        /// is the host. All is re-sent to everyone, and Others to everyone except the sender.
        /// Owner-targeted RPCs are forwarded to the owner when the server is not the owner, without
        /// running locally. In every other passing case the server also invokes the RPC itself.
        /// </summary>
        void HandleMessage_RPC(HawkConnection sender, HawkNetworkObjectLocalMessage packet)
        {



            rpcMessageCache = rpcMessageCache.Deserialize(packet.payload);

            if (rpcCallbacks.Count <= rpcMessageCache.rpc)
            {
                return;
            }

            if (IsServer() && sender.Me == false)
            {

                //Validate
                RPCCallbackData data = rpcCallbacks[rpcMessageCache.rpc];
                if (data.validateCallback != null)
                {
                    HawkRPCValidateInfo validateInfo = new HawkRPCValidateInfo();
                    validateInfo.sender = sender;
                    
                    if (data.validateCallback(validateInfo) == false)
                    {
                        return;
                    }
                }

                if(data.validateMask != RPCValidateMask.None)
                {
                    bool bValidOwner = (data.validateMask & RPCValidateMask.Owner) > 0 && sender == GetOwner();
                    bool bValidServer = (data.validateMask & RPCValidateMask.Server) > 0 && sender.IsHost;

                    if (!bValidOwner && !bValidServer)
                    {
                        return;
                    }
                }

                if(packet.recievers == Recievers.All || packet.recievers == Recievers.Others)
                {
                    // Example: client A sends to Others. The server becomes OthersExcept with A as
                    // the connection, so B and C get the payload, and the server then runs the
                    // callback.
                    DoSend(packet.messageid, packet.recievers == Recievers.Others ? Recievers.OthersExcept : packet.recievers, packet.bReliable? HawkDeliveryMethod.Reliable : HawkDeliveryMethod.Unreliable, packet.payload, sender);
                }
                else if(packet.recievers == Recievers.Owner)
                {
                    if (!IsOwner())
                    {
                        DoSend(packet.messageid, Recievers.Owner, packet.bReliable ? HawkDeliveryMethod.Reliable : HawkDeliveryMethod.Unreliable, packet.payload);
                        return;
                    }
                }





            }

            InvokeRPC(rpcMessageCache.rpc, sender, rpcMessageCache.payload);

        }

        /// <summary>
        /// Clients apply the flag the server sent and raise ownershipChanged. The server treats any
        /// owner message as a request and gives ownership to the sender.
        /// </summary>
        private void HandleMessage_Owner(HawkConnection sender, ArraySegment<byte> data)
        {
            if (IsServer() == false)
            {
                var ownershipMessage = data.Deserialize<HawkOwnershipMessage>();
                this.bIsOwner = ownershipMessage.bIsOwner;
                
                ownershipChanged?.Invoke(IsOwner());
            }
            else
            {
                AssignOwnership(sender);
            }
        }


        #region Getters
        public uint GetNetworkID()
        {
            return networkid;
        }

        public int GetUniqueSceneCode()
        {
            return unqiueSceneCode;
        }

        /// <summary>
        /// True for any hash other than -1, the default set in the field initializer.
        /// </summary>
        public bool IsSceneNetworkObject()
        {
            return originalSceneHashCode != -1;
        }

        public int GetOriginalSceneHashCode()
        {
            return originalSceneHashCode;
        }

        public HawkNetworkBehaviour GetNetworkBehaviour()
        {
            return networkBehaviour;
        }

        /// <summary>
        /// Release clears the behaviour, so this returns false afterwards.
        /// </summary>
        public bool IsInitialized()
        {
            return networkBehaviour != null;
        }

        public bool IsServer()
        {
            return networkManager.IsServer();
        }

        public HawkNetworkManager GetNetworkManager()
        {
            return networkManager;
        }

        /// <summary>
        /// Returns the cached flag, not a comparison with owner; clients learn ownership only
        /// through this flag.
        /// </summary>
        public bool IsOwner()
        {
            return bIsOwner;
        }

        /// <summary>
        /// Changes only the local flag and raises the event; nothing is replicated, and the stored
        /// owner connection stays as it was.
        /// </summary>
        public void ForceSetOwner(bool bIsOwner)
        {
            this.bIsOwner = bIsOwner;
            ownershipChanged?.Invoke(bIsOwner);
        }

        /// <summary>
        /// On the server, reading a missing owner calls TakeOwnership, which assigns the server and
        /// sends ownership messages to all remote players. A client returns whatever owner was set
        /// at construction, which may be null.
        /// </summary>
        public HawkConnection GetOwner()
        {
            if(owner == null && IsServer())
            {
                TakeOwnership();
            }

            return owner;
        }

        /// <summary>
        /// Returns null when there is no manager; otherwise returns the manager's local connection.
        /// </summary>
        public HawkConnection GetMe()
        {
            if(!networkManager)
            {
                return null;
            }

            return networkManager.GetMe();
        }


        #endregion


    }
} 
