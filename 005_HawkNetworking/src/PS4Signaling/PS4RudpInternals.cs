/*
 * Declares managed bindings to a native plugin for the platform's socket and peer-signaling calls.
 * Each public wrapper that takes a structure or byte array copies it into memory from
 * AllocHGlobal, calls the private extern with that pointer, and frees the memory when the call
 * returns. The native side therefore never sees a pointer into managed memory. Status codes from
 * the native calls are returned unchanged, and the receive wrappers treat 0 as success.
 * SceNPSignaling adds the signaling event constants, module loading, context and connection calls,
 * and the callback delegate type.
 */
using PS4Signaling;
using HawkNetworking;
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace PS4Signaling
{
    /// <summary>
    /// The constants are named values passed through to the native socket calls for socket type,
    /// port, address family, and thread policy and priority ranges.
    /// </summary>
    public static class SceNetLibrary
    {
        #region Enums

        // SceNetSocket types.
        public const int SCE_NET_SOCK_STREAM = 1;
        public const int SCE_NET_SOCK_DGRAM = 2;
        public const int SCE_NET_SOCK_RAW = 3;
        public const int SCE_NET_SOCK_DGRAM_P2P = 6;
        public const int SCE_NET_SOCK_STREAM_P2P = 10;

        // SceNetSocket ports.
        public const int SCE_NET_ADHOC_PORT = 3658;
        public const int SCE_NP_PORT = 3658;

        //SceNetSocket address family.
        public const int SCE_NET_AF_INET = 2;

        // CPU and Thread constants.
        public const int SCE_NET_SOCK_POLICY_NUM_MIN = 0;
        public const int SCE_NET_SOCK_POLICY_NUM_MAX = 15;
        public const int SCE_NET_SOCK_POLICY_NA = -1;

        public const int SCE_NET_SOCK_PRIORITY_NUM_MIN = 1;
        public const int SCE_NET_SOCK_PRIORITY_NUM_USER_MIN = 8;
        public const int SCE_NET_SOCK_PRIORITY_NUM_USER_MAX = 23;
        public const int SCE_NET_SOCK_PRIORITY_NUM_MAX = 31;

        #endregion

        // SECTION: Sockets(sce_net_socket.h)
        [DllImport("NativePluginPS4", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SceNetSocket(string name, int family, int type, int protocol);

        [DllImport("NativePluginPS4")]
        public static extern int SceNetSocketClose(int socketid);

        /// <summary>
        /// These private externs take raw pointers. The public overloads of the same names below
        /// marshal managed data into them.
        /// </summary>
        [DllImport("NativePluginPS4")]
        private static extern int SceNetBind(int socketid, IntPtr addr, uint addrlen);

        [DllImport("NativePluginPS4")]
        private static extern int SceNetSend(int socketid, IntPtr buf, int len, int flags);

        [DllImport("NativePluginPS4")]
        private static extern int SceNetSendto(int socketid, IntPtr buf, int len, int flags, IntPtr addr, uint addrlen);

        [DllImport("NativePluginPS4")]
        private static extern int SceNetRecv(int socketid, out IntPtr buf, int len, int flags);

        [DllImport("NativePluginPS4")]
        private static extern int SceNetRecvfrom(int socketid, out IntPtr buf, int len, int flags, IntPtr addr, uint paddrlen);

        // SECTION: Miscellaneous (sce_net.h)
        [DllImport("NativePluginPS4")]
        public static extern ushort SceNetHtons(ushort host16);



        /// <summary>
        /// Copies the address structure into unmanaged memory for the duration of the bind and
        /// returns the native status.
        /// </summary>
        public static int SceNetBind(int socketid, SceNetSockaddrIn addr, uint addrlen)
        {
            IntPtr pAddr = Marshal.AllocHGlobal(Marshal.SizeOf(addr));

            int success = 0;
            try
            {
                Marshal.StructureToPtr(addr, pAddr, false);
                success = SceNetBind(socketid, pAddr, addrlen);
            }
            finally
            {
                Marshal.FreeHGlobal(pAddr);
            }

            return success;
        }

        /// <summary>
        /// Same as above for the generic address structure. The memory is freed even if the native
        /// call throws.
        /// </summary>
        public static int SceNetBind(int socketid, SceNetSockaddr addr, uint addrlen)
        {
            IntPtr pAddr = Marshal.AllocHGlobal(Marshal.SizeOf(addr));

            try
            {
                Marshal.StructureToPtr(addr, pAddr, false);
                return SceNetBind(socketid, pAddr, addrlen);
            }
            finally
            {
                Marshal.FreeHGlobal(pAddr);
            }
        }

        /// <summary>
        /// An empty buffer returns -1 without calling native code. Otherwise the whole array is
        /// copied, while len tells the native send how many bytes to use.
        /// </summary>
        public static int SceNetSend(int socketid, byte[] buf, int len, int flags)
        {
            if (buf.Length != 0)
            {
                // The size of a byte is 1, so a 300-byte array gets 300 bytes of unmanaged memory.
                IntPtr pBuf = Marshal.AllocHGlobal(Marshal.SizeOf(buf[0]) * buf.Length);

                try
                {
                    Marshal.Copy(buf, 0, pBuf, buf.Length);
                    return SceNetSend(socketid, pBuf, len, flags);
                }
                finally
                {
                    Marshal.FreeHGlobal(pBuf);
                }
            }

            return -1;
        }

        /// <summary>
        /// Same as SceNetSend, with the destination address also marshaled and freed after the
        /// call.
        /// </summary>
        public static int SceNetSendto(int socketid, byte[] buf, int len, int flags, SceNetSockaddr addr, uint addrlen)
        {
            if (buf.Length != 0)
            {

                IntPtr pBuf = Marshal.AllocHGlobal(Marshal.SizeOf(buf[0]) * buf.Length);
                IntPtr pAddr = Marshal.AllocHGlobal(Marshal.SizeOf(addr));

                Marshal.StructureToPtr(addr, pAddr, false);

                try
                {
                    Marshal.Copy(buf, 0, pBuf, buf.Length);
                    return SceNetSendto(socketid, pBuf, len, flags, pAddr, addrlen);
                }
                finally
                {
                    Marshal.FreeHGlobal(pBuf);
                    Marshal.FreeHGlobal(pAddr);
                }
            }

            return -1;
        }

        /// <summary>
        /// The native call supplies a pointer to the received data. On status 0, len bytes are
        /// copied from it, so outputBuffer must hold at least len bytes.
        /// </summary>
        public static int SceNetRecv(int socketid, byte[] outputBuffer, int len, int flags)
        {
            IntPtr recieveBuffer;
            int success = SceNetRecv(socketid, out recieveBuffer, len, flags);
            if (success == 0)
            {
                Marshal.Copy(recieveBuffer, outputBuffer, 0, len);
            }

            return success;
        }

        /// <summary>
        /// The address goes to native code as a copy. The managed struct passed in by value is not
        /// updated with the sender's address.
        /// </summary>
        public static int SceNetRecvfrom(int socketid, byte[] outputBuffer, int len, int flags, SceNetSockaddr addr, uint paddrlen)
        {
            IntPtr recieveBuffer;
            IntPtr pAddr = Marshal.AllocHGlobal(Marshal.SizeOf(addr));

            int success;
            try
            {
                Marshal.StructureToPtr(addr, pAddr, false);

                success = SceNetRecvfrom(socketid, out recieveBuffer, len, flags, pAddr, paddrlen);
                if (success == 0)
                {
                    Marshal.Copy(recieveBuffer, outputBuffer, 0, len);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pAddr);
            }

            return success;
        }
    }

    /// <summary>
    /// Peer-signaling bindings. The event constants are the values the native side passes as
    /// eventid to SceNpSignalingHandler.
    /// </summary>
    public static class SceNPSignaling
    {
        #region Enums

        public const int SCE_NP_SIGNALING_EVENT_DEAD = 0;
        public const int SCE_NP_SIGNALING_EVENT_ESTABLISHED = 1;
        public const int SCE_NP_SIGNALING_EVENT_NETINFO_ERROR = 2;
        public const int SCE_NP_SIGNALING_EVENT_NETINFO_RESULT = 3;
        public const int SCE_NP_SIGNALING_EVENT_PEER_ACTIVATED = 10;
        public const int SCE_NP_SIGNALING_EVENT_PEER_DEACTIVATED = 11;
        public const int SCE_NP_SIGNALING_EVENT_MUTUAL_ACTIVATED = 12;

        #endregion

        // sce_sysmodule.h

        [DllImport("NativePluginPS4", EntryPoint = "SceSysmoduleLoadModule")]
        public static extern int SceSysmoduleLoadModule(short id);

        [DllImport("NativePluginPS4", EntryPoint = "SceSysmoduleUnloadModule")]
        public static extern int SceSysmoduleUnloadModule(short id);

        // sce_np_signaling.h

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingInitialize")]
        public static extern int SceNpSignalingInitialize(int poolSize, int threadPriority, int cpuAffinityMask, int threadStackSize);

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingTerminate")]
        public static extern void SceNpSignalingTerminate();

        /// <summary>
        /// The handler delegate is marshaled as a function pointer. Callers must keep it referenced
        /// for as long as the context exists, because the marshaler does not keep it alive.
        /// </summary>
        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingCreateContextA")]
        public static extern int SceNpSignalingCreateContextA(int userid, [MarshalAs(UnmanagedType.FunctionPtr)] SceNpSignalingHandler handler, out uint ctxId);

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingActivateConnectionA")]
        private static extern int SceNpSignalingActivateConnectionA(uint ctxId, IntPtr pPeerAddrA, out uint connId);

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingGetConnectionStatus")]
        public static extern int SceNpSignalingGetConnectionStatus(uint ctxId, uint connId, out int connStatus, out SceNetInAddr peerAddr, out ushort peerPort);

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingGetLocalNetInfo")]
        public static extern int SceNpSignalingGetLocalNetInfo(uint ctxId, out SceNpSignalingNetInfo info);

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingTerminateConnection")]
        public static extern int SceNpSignalingTerminateConnection(uint ctxId, uint connId);

        [DllImport("NativePluginPS4", EntryPoint = "SceNpSignalingDeleteContext")]
        public static extern int SceNpSignalingDeleteContext(uint ctxId);



        /// <summary>
        /// Marshals the peer address for the native call. connId stays 0 if marshaling fails before
        /// the native call returns an id.
        /// </summary>
        public static int SceNpSignalingActivateConnectionA(uint ctxId, 
            SceNpPeerAddressA pPeerAddrA,
            out uint connId)
        {
            connId = 0;
            IntPtr pPeerAddrAPtr = Marshal.AllocHGlobal(Marshal.SizeOf(pPeerAddrA));
            int success = -1;

            try {
                Marshal.StructureToPtr(pPeerAddrA, pPeerAddrAPtr, false);
                success = SceNpSignalingActivateConnectionA(ctxId, pPeerAddrAPtr, out connId);
            }
            finally
            {
                Marshal.FreeHGlobal(pPeerAddrAPtr);
            }

            return success;
        }

        /// <summary>
        /// The signature native code calls for signaling events. The subject and argument values
        /// come from the native side.
        /// </summary>
        public delegate void SceNpSignalingHandler(uint ctxId, uint subjectId, int eventid, int errorCode, IntPtr arg);
    }
}
