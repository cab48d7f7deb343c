using HawkNetworking;

namespace ModWobblyLife.Network
{
    /// <summary>
    /// Who sent an RPC.
    /// </summary>
    public struct ModRPCInfo
    {
        public ModConnection sender;

        public ModRPCInfo(HawkRPCInfo info)
        {
            sender = info.sender != null ? new ModConnection(info.sender) : null;
        }
    }

    /// <summary>
    /// Who sent an RPC that is about to be validated.
    /// </summary>
    public struct ModRPCValidateInfo
    {
        public ModConnection sender;

        public ModRPCValidateInfo(HawkRPCValidateInfo info)
        {
            sender = info.sender != null ? new ModConnection(info.sender) : null;
        }
    }
}
