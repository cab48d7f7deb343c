using System;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// Base of a component that takes part in the network setup of the HawkNetworkBehaviour on its
    /// GameObject or nearest parent: that behaviour calls RegisterRPCs, NetworkStart and
    /// NetworkPost on it with its network object, in that order. An override must call the base
    /// method, which keeps networkObject and networkBehaviour.
    /// </summary>
    public abstract class HawkNetworkSubBehaviour : MonoBehaviour, IHawkNetworkSubBehaviour
    {
        [NonSerialized]
        public HawkNetworkObject networkObject;

        [NonSerialized]
        public HawkNetworkBehaviour networkBehaviour;

        public virtual void RegisterRPCs(HawkNetworkObject networkObject)
        {
            this.networkObject = networkObject;
            this.networkBehaviour = FindNetworkBehaviour();
        }

        public virtual void NetworkStart(HawkNetworkObject networkObject)
        {
            this.networkObject = networkObject;
            if (!networkBehaviour)
            {
                this.networkBehaviour = FindNetworkBehaviour();
            }
        }

        public virtual void NetworkPost(HawkNetworkObject networkObject)
        {
            this.networkObject = networkObject;
        }

        public GameObject GetGameObject()
        {
            return gameObject;
        }

        /// <summary>
        /// The HawkNetworkBehaviour that drives this sub-behaviour.
        /// </summary>
        public HawkNetworkBehaviour GetNetworkBehaviour()
        {
            if (!networkBehaviour)
            {
                networkBehaviour = FindNetworkBehaviour();
            }
            return networkBehaviour;
        }

        public bool IsServer()
        {
            return networkObject != null ? networkObject.IsServer() : HawkNetworkManager.DefaultInstance.IsServer();
        }

        public bool IsOwner()
        {
            return networkObject != null && networkObject.IsOwner();
        }

        protected virtual void OnValidate()
        {
        }

        private HawkNetworkBehaviour FindNetworkBehaviour()
        {
            HawkNetworkBehaviour behaviour = GetComponent<HawkNetworkBehaviour>();
            if (behaviour is null)
            {
                behaviour = GetComponentInParent<HawkNetworkBehaviour>(true);
            }
            return behaviour;
        }
    }
}
