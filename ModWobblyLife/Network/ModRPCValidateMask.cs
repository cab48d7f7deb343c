using HawkNetworking;

namespace ModWobblyLife.Network
{
    /// <summary>
    /// Same bits as the network object's validate mask: ValidateOwner accepts a call only from the
    /// object's owner.
    /// </summary>
    public enum ModRPCValidateMask : byte
    {
        None = 0,
        ValidateOwner = 2,
    }

    public static class ModRPCValidateMaskExtensions
    {
        /// <summary>
        /// Registers a game-side RPC with a mod validate mask, passed on bit for bit.
        /// </summary>
        public static byte RegisterRPC(this HawkNetworkObject networkObject, HawkNetworkObject.RPCCallback rpcCallback, ModRPCValidateMask validateMask)
        {
            return networkObject.RegisterRPC(rpcCallback, (RPCValidateMask)validateMask);
        }
    }
}
