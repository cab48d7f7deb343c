/*
 * Declares the shared types of the networking layer, holding data only. It covers byte message
 * ids, receiver, validation and delivery enums, and the job structs and delegates used to pass
 * serialization work to a worker and report back. It also declares the interfaces that messages,
 * networked sub-behaviours and authenticators implement, plus a few PS4 network constants.
 */
using System;
using System.Linq.Expressions;
using UnityEngine;

public enum SteamP2PError
{
    UnknownError,
    Offline,
    P2PTimedout,
    P2PTimedout_WithPlayer,
    P2PFailed,
}

/// <summary>
/// Describes one pending deserialize job. The extension methods offer one overload that passes a
/// Type to construct from and one that passes an existing message to fill, so this struct carries
/// both dataType and cachedObject. The bytes in data stay in whatever array the segment wraps, so
/// that array must not be reused until the job has run.
/// </summary>
public struct HawkMessageThreadDeserialize
{
    public OnThreadDeserialized onDeserialized;

    public Type dataType;
    public ArraySegment<byte> data;

    public HawkNetworking.IHawkMessage cachedObject;

    public bool bMainThreadAfterDeserialize;
}

public struct HawkMesssageThreadSerialize
{
    public OnThreadSerialized onSerialized;

    public HawkNetworking.IHawkMessage hawkMessage;
    public bool bMainThreadAfterSerialize;
}

/// <summary>
/// Pairs a finished serialize request with the writer that produced it and the resulting output
/// segment, so the segment and the writer's buffer travel together to the callback.
/// </summary>
public struct HawkThreadSerializePost
{
    public HawkMesssageThreadSerialize serialize;
    public HawkNetworking.HawkNetWriter writer;
    public ArraySegment<byte> output;
}
/// <summary>
/// Both callbacks receive the job's result directly, a message for deserialize and a byte segment
/// for serialize, so neither needs to look up the job struct.
/// </summary>
public delegate void OnThreadDeserialized(HawkNetworking.IHawkMessage data);
public delegate void OnThreadSerialized(ArraySegment<byte> data);

/// <summary>
/// Stored as a byte so the setting fits in one byte.
/// </summary>
public enum NetworkCrusherCompression : byte
{
    HighCompression,
    MidCompression,
    LowCompression,
    NoCompression
}
namespace HawkNetworking
{
    /// <summary>
    /// The extension methods call Serialize with a pooled writer rewound to position zero, and call
    /// Deserialize with a reader placed over the received bytes. An implementation must therefore
    /// read its fields back in the same order it writes them.
    /// </summary>
    public interface IHawkMessage
    {
        void Serialize(HawkNetWriter writer);
        void Deserialize(HawkNetReader reader);
    }

    internal struct ThreadSortNetworkBehaviourData
    {
        public string gameObjectName;
        public Vector3 gameObjectPosition;
    }

    public struct HawkRPCInfo
    {
        public HawkConnection sender;
    }

    public struct HawkRPCValidateInfo
    {
        public HawkConnection sender;
    }

    /// <summary>
    /// Ids are bytes. Values 0 to 19 are taken by the built-in messages listed here, and custom ids
    /// begin at Messageid_Start, leaving 100 to 255, or 156 values, for custom messages.
    /// </summary>
    public static class HawkNetworkMessages
    {
        //Authentication
        public const byte Messageid_Authenticate = 0;
        public const byte Messageid_Authenticate_RejectReason = 1;
        public const byte Messageid_Accepted = 2;

        //Scene Messages
        public const byte Messageid_SceneObjects = 3;
        public const byte Messageid_NetworkObject = 4;
        public const byte Messageid_SpawnNetworkPrefab = 5;
        public const byte Messageid_SceneLoaded = 6;
        public const byte Messageid_SceneUnloaded = 7;
        public const byte Messageid_SceneBatch = 8;
        public const byte Messageid_ScenesDestroyObjects = 9;

        //Misc
        public const byte Messageid_PingPong = 10;
        public const byte Messageid_Timestep = 11;

        //Server Level Messages
        public const byte Messageid_Alive = 12;

        public const byte Messageid_DestoryNetworkObjectBatch = 13;

        public const byte Messageid_PlayerInfo = 14;

        public const byte Messageid_Kick = 15;
        public const byte Messageid_ServerInfo = 16;

        public const byte Messageid_QueuedMessages = 17;

        public const byte Messageid_ActiveSceneChanging_Started = 18;
        public const byte Messageid_ActiveSceneChanging_Finished = 19;

        //Custom messages should start from here:
        public const byte Messageid_Start = 100;
    }


    /// <summary>
    /// Values 0 to 3 match the first four members of Recievers. The buffered variants use 6 and 7,
    /// skipping 4 and 5, which Recievers uses for Target and OthersExcept, so no value here clashes
    /// with those two.
    /// </summary>
    public enum RPCRecievers : byte
    {
        All,
        Others,
        Owner,
        Server,

        AllBuffered = 6,
        OthersBuffered = 7,
    }

    /// <summary>
    /// Flags enum, so Server and Owner can be combined; Server | Owner gives 3.
    /// </summary>
    [Flags]
    public enum RPCValidateMask : byte
    {
        None = 0,
        Server = 1, //It can't be a non-owner - Should be used with Owner
        Owner = 2 //It must be the owner - Best used with Server
    }


    public enum Recievers : byte
    {
        //Mapped towards RPCRecievers
        All = 0,
        Others = 1,
        Owner = 2,
        Server = 3,
        Target = 4,
        OthersExcept = 5,
    }

    public interface IHawkNetworkSubBehaviour
    {
        void RegisterRPCs(HawkNetworkObject networkObject);
        void NetworkStart(HawkNetworkObject networkObject);
        void NetworkPost(HawkNetworkObject networkObject);
        GameObject GetGameObject();
    }

    internal struct HawkPendScene
    {
        public float time;
        public ulong timestep;
        public LoadUnloadSceneData sceneData;
        public bool bLoad;
    }

    public enum UpdateMode { Update, LateUpdate, FixedUpdate, LateFixedUpdate }
}
namespace HawkNetworking
{
    /// <summary>
    /// Passes the item by reference, so a callback can change a struct in place instead of a copy.
    /// </summary>
    public delegate void ActionRef<T>(ref T item);

    public enum HawkSocketError
    {
        Error,
        Warning,
        Refused,
        TimedOut
    }

    public enum HawkDeliveryMethod:byte
    {
        Unreliable = 0,
        Reliable = 1,
    }

    public enum HawkPublicType
    {
        Public = 0,
        Private,
        FriendsOnly
    }

    /// <summary>
    /// Each step reports its result through the supplied callback rather than a return value, so an
    /// implementation can finish later. The server issues a challenge, the client answers it
    /// through handleChallenge, and the server then calls authUser or rejectUser. A rejection's
    /// bytes are handed to ClientHandleReject.
    /// </summary>
    public interface IHawkAuthenticator
    {
        void ServerIssueChallenge(HawkNetworkManager networkManager, HawkConnection player, Action<HawkConnection, ArraySegment<byte>> issueChallenge);
        void ClientHandleChallenge(HawkNetworkManager networkManager, HawkConnection server, ArraySegment<byte> data, Action<ArraySegment<byte>> handleChallenge);
        void ServerVerifyChallengeResponse(HawkNetworkManager networkManager, HawkConnection player, ArraySegment<byte> data, Action<HawkConnection> authUser, Action<HawkConnection, ArraySegment<byte>> rejectUser);

        void ClientHandleReject(HawkNetworkManager networkManager, HawkConnection server, ArraySegment<byte> rejectReason);
    }
}

namespace PS4Signaling
{
    /// <summary>
    /// SCE_NET_EAGAIN and SCE_NET_EWOULDBLOCK share 0x23, so a switch cannot list both as case
    /// labels, and converting 0x23 back to a name cannot tell them apart.
    /// </summary>
    public enum SceNetLibraryError
    {
        SCE_NET_EINTR = 0x04,
        SCE_NET_EBADF = 0x09,
        SCE_NET_EFAULT = 0x0E,
        SCE_NET_EINVAL = 0x16,
        SCE_NET_EPIPE = 0x20,
        SCE_NET_EAGAIN = 0x23,
        SCE_NET_EWOULDBLOCK = 0x23,
        SCE_NET_EDESTADDRREQ = 0x27,
        SCE_NET_EMSGSIZE = 0x28,
        SCE_NET_ENETDOWN = 0x32,
        SCE_NET_ENETUNREACH = 0x33,
        SCE_NET_ECONNRESET = 0x36,
        SCE_NET_ENOTCONN = 0x39,
        SCE_NET_EHOSTDOWN = 0x40,
        SCE_NET_EHOSTUNREACH = 0x41,
        SCE_NET_EADHOC = 0xA0,
        SCE_NET_EINACTIVEDISABLED = 0xA3,
        SCE_NET_ERETURN = 0xCD
    };

    public struct SceNetInAddr
    {
        public uint s_addr;
    }


    public static class SceDefines
    {
        public const int SCE_OK = 0;
    }

}
