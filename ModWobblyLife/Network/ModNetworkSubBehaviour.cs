using UnityEngine;

namespace ModWobblyLife.Network
{
    /// <summary>
    /// A mod component that shares the network object of the nearest ModNetworkBehaviour above it,
    /// which calls these phases after its own.
    /// </summary>
    public class ModNetworkSubBehaviour : MonoBehaviour
    {
        private ModNetworkObject modNetworkObjectInternal;

        /// <summary>
        /// Null until the owning ModNetworkBehaviour has registered its RPCs.
        /// </summary>
        public ModNetworkObject modNetworkObject
        {
            get { return modNetworkObjectInternal; }
        }

        protected virtual void ModRegisterRPCs(ModNetworkObject modNetworkObject)
        {
        }

        protected virtual void ModNetworkStart(ModNetworkObject modNetworkObject)
        {
        }

        protected virtual void ModNetworkPost(ModNetworkObject modNetworkObject)
        {
        }

        internal void RegisterRPCs_Internal(ModNetworkObject modNetworkObject)
        {
            modNetworkObjectInternal = modNetworkObject;
            ModRegisterRPCs(modNetworkObject);
        }

        internal void NetworkStart_Internal(ModNetworkObject modNetworkObject)
        {
            ModNetworkStart(modNetworkObject);
        }

        internal void NetworkPost_Internal(ModNetworkObject modNetworkObject)
        {
            ModNetworkPost(modNetworkObject);
        }
    }
}
