// Stand-in for the PS4 SDK's network and signalling structs (sce_net / sce_np_signaling) that PS4Signaling binds: layout only, nothing calls them here.
using System.Runtime.InteropServices;

namespace PS4Signaling
{
    [StructLayout(LayoutKind.Sequential)]
    public partial struct SceNetSockaddr
    {
        public byte sa_len;
        public byte sa_family;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
        public byte[] sa_data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct SceNetSockaddrIn
    {
        public byte sin_len;
        public byte sin_family;
        public ushort sin_port;
        public uint sin_addr;
        public ushort sin_vport;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] sin_zero;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct SceNpPeerAddressA
    {
        public int accountId;
        public int platform;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct SceNpSignalingNetInfo
    {
        public ulong size;
        public uint localAddr;
        public uint mappedAddr;
        public int natStatus;
    }
}
