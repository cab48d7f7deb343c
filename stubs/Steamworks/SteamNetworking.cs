// Stand-in for Facepunch.Steamworks (Steamworks.SteamNetworking P2P packets): packets carried inside the process, one inbox per Steam id and channel.
using System;
using System.Collections.Generic;
using Steamworks.Data;

namespace Steamworks
{
    public enum P2PSend
    {
        Unreliable = 0,
        UnreliableNoDelay = 1,
        Reliable = 2,
        ReliableWithBuffering = 3,
    }

    public enum P2PSessionError
    {
        None = 0,
        NotRunningApp = 1,
        NoRightsToApp = 2,
        DestinationNotLoggedIn = 3,
        Timeout = 4,
        Max = 5,
    }

    /// <summary>
    /// Steam P2P packets. A packet sent to a Steam id waits in that id's inbox for the channel
    /// until ReadP2PPacket takes it, in send order; the sender is the local user.
    /// </summary>
    public static partial class SteamNetworking
    {
        private static readonly object s_Lock = new object();
        private static readonly Dictionary<(ulong, int), Queue<P2Packet>> s_Inboxes = new Dictionary<(ulong, int), Queue<P2Packet>>();
        private static readonly HashSet<ulong> s_AcceptedSessions = new HashSet<ulong>();

        public static event Action<SteamId> OnP2PSessionRequest;
        public static event Action<SteamId, P2PSessionError> OnP2PConnectionFailed;

        internal static void Reset()
        {
            lock (s_Lock)
            {
                s_Inboxes.Clear();
                s_AcceptedSessions.Clear();
            }
        }

        /// <summary>
        /// Packets stay inside this process. Each one is queued under the target id, while reads
        /// use the local user's id, so only packets sent to the local id can be read back. The send
        /// type is ignored, so nothing is dropped or reordered.
        /// </summary>
        public static bool SendP2PPacket(SteamId steamid, byte[] data, int length = -1, int nChannel = 0, P2PSend sendType = P2PSend.Reliable)
        {
            if (!SteamClient.IsValid || data == null)
                return false;

            if (length < 0) length = data.Length;
            byte[] copy = new byte[length];
            Buffer.BlockCopy(data, 0, copy, 0, length);

            bool bFirst;
            lock (s_Lock)
            {
                var key = (steamid.Value, nChannel);
                if (!s_Inboxes.TryGetValue(key, out var inbox))
                {
                    inbox = new Queue<P2Packet>();
                    s_Inboxes[key] = inbox;
                }
                inbox.Enqueue(new P2Packet { SteamId = SteamClient.SteamId, Data = copy });
                bFirst = s_AcceptedSessions.Add(SteamClient.SteamId.Value ^ steamid.Value);
            }

            // The session request is raised in the sending process, with the local id, on the
            // first send for each id pair, whereas Steam raises it on the receiving machine.
            if (bFirst)
                OnP2PSessionRequest?.Invoke(SteamClient.SteamId);
            return true;
        }

        public static bool IsP2PPacketAvailable(int channel = 0)
        {
            lock (s_Lock)
            {
                return s_Inboxes.TryGetValue((SteamClient.SteamId.Value, channel), out var inbox) && inbox.Count > 0;
            }
        }

        public static P2Packet? ReadP2PPacket(int channel = 0)
        {
            lock (s_Lock)
            {
                if (s_Inboxes.TryGetValue((SteamClient.SteamId.Value, channel), out var inbox) && inbox.Count > 0)
                    return inbox.Dequeue();
                return null;
            }
        }

        /// <summary>
        /// Only reports whether the user is signed in; no session state changes here.
        /// </summary>
        public static bool AcceptP2PSessionWithUser(SteamId user)
        {
            return SteamClient.IsValid;
        }

        public static bool CloseP2PSessionWithUser(SteamId user)
        {
            lock (s_Lock)
            {
                s_AcceptedSessions.Remove(SteamClient.SteamId.Value ^ user.Value);
            }
            return true;
        }

        public static bool AllowP2PPacketRelay(bool allow)
        {
            return true;
        }

        internal static void RaiseConnectionFailed(SteamId user, P2PSessionError error)
        {
            OnP2PConnectionFailed?.Invoke(user, error);
        }
    }
}

namespace Steamworks.Data
{
    public partial struct P2Packet
    {
        public SteamId SteamId;
        public byte[] Data;
    }
}
