using System;
using HawkNetworking;
using UnityEngine;

namespace ModWobblyLife.Network
{
    /// <summary>
    /// The mod's handle on a network object. RPCs are registered through onRegisterRPC, which the
    /// game answers with the id the network object gives them, so mod RPCs share the object's ids
    /// with the game's own and must be registered in the same order on every peer.
    /// </summary>
    public class ModNetworkObject
    {
        public delegate void ModRPCCallback(ModNetworkReader reader, ModRPCInfo info);

        public delegate bool ModRPCValidateCallback(ModRPCValidateInfo validateInfo);

        public delegate byte ModRegisterRPC(Action<object, object> callback, object networkObject, ModRPCValidateCallback validateCallback, ModRPCValidateMask validateMask);

        public static event ModRegisterRPC onRegisterRPC;

        private readonly object networkObjectRaw;
        private readonly HawkNetworkObject networkObject;

        public ModNetworkObject(object networkObject)
        {
            this.networkObjectRaw = networkObject;
            this.networkObject = networkObject as HawkNetworkObject;
        }

        public byte RegisterRPC(ModRPCCallback callback)
        {
            return RegisterRPC_Internal(callback, null, ModRPCValidateMask.None);
        }

        public byte RegisterRPC(ModRPCCallback callback, ModRPCValidateMask validateMask)
        {
            return RegisterRPC_Internal(callback, null, validateMask);
        }

        private byte RegisterRPC_Internal(ModRPCCallback callback, ModRPCValidateCallback validateCallback, ModRPCValidateMask validateMask)
        {
            if (onRegisterRPC == null)
            {
                Debug.LogError("Mod RPC registered without the game's mod handler");
                return 0;
            }

            return onRegisterRPC((reader, info) =>
            {
                callback?.Invoke(new ModNetworkReader(reader as HawkNetReader), new ModRPCInfo(info is HawkRPCInfo rpcInfo ? rpcInfo : default(HawkRPCInfo)));
            }, networkObjectRaw, validateCallback, validateMask);
        }

        public void SendRPC(byte rpc, ModRPCRecievers recievers, params object[] objects)
        {
            SendRPC(rpc, false, recievers, objects);
        }

        /// <summary>
        /// Observers are every peer that sees the object, the host's own player included, so any
        /// receiver set with Observers goes to all; Server alone goes to the server only.
        /// </summary>
        public void SendRPC(byte rpc, bool bClearBuffered, ModRPCRecievers recievers, params object[] objects)
        {
            RPCRecievers hawkRecievers = (recievers & ModRPCRecievers.Observers) != 0 ? RPCRecievers.All : RPCRecievers.Server;

            if ((recievers & ModRPCRecievers.Unreliable) != 0)
            {
                networkObject.SendRPCUnreliable(rpc, hawkRecievers, objects);
            }
            else
            {
                networkObject.SendRPC(rpc, bClearBuffered, hawkRecievers, objects);
            }
        }

        public bool IsServer()
        {
            return networkObject != null && networkObject.IsServer();
        }

        public void Destroy()
        {
            networkObject.Destroy();
        }
    }
}
