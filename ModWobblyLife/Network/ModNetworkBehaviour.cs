using System;
using System.Collections.Generic;
using UnityEngine;

namespace ModWobblyLife.Network
{
    /// <summary>
    /// A mod's networked component. The game answers onPrepare by putting a network behaviour on the
    /// same object and handing back its three setup phases, which this forwards to the Mod* virtuals
    /// of itself and of the ModNetworkSubBehaviours it owns.
    /// </summary>
    public class ModNetworkBehaviour : MonoBehaviour
    {
        public delegate void ModNetworkBehaviourPrepare(ModNetworkBehaviour modNetworkBehaviour, Action<object> registerRPCs, Action<object> networkStart, Action<object> networkPost);

        public static event ModNetworkBehaviourPrepare onPrepare;
        public static event Action<ModNetworkBehaviour> onPreparePrefab;

        /// <summary>
        /// Written by the editor from the prefab asset's GUID; the game's network behaviour takes it
        /// over so that mod prefabs can be registered and spawned by id.
        /// </summary>
        [SerializeField]
        private string assetId;

        [NonSerialized]
        private ModNetworkObject modNetworkObjectInternal;

        [NonSerialized]
        private object networkBehaviour;

        [NonSerialized]
        private bool bPrepared;

        [NonSerialized]
        private List<ModNetworkSubBehaviour> subBehaviours;

        /// <summary>
        /// Null until the game has registered this object's RPCs on the network.
        /// </summary>
        public ModNetworkObject modNetworkObject
        {
            get { return modNetworkObjectInternal; }
        }

        private void Awake()
        {
            ModPrepare(false);
            ModAwake();
        }

        private void OnDestroy()
        {
            OnModDestroy_Internal();
            ModOnDestroy();
        }

        protected virtual void ModAwake()
        {
        }

        protected virtual void ModOnDestroy()
        {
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

        /// <summary>
        /// A prefab only gets its network behaviour, so it can be registered; a live object also
        /// hands over its setup phases. The live preparation runs once, whether the scene or Awake
        /// asks first.
        /// </summary>
        public void ModPrepare(bool bPrefab)
        {
            if (bPrefab)
            {
                onPreparePrefab?.Invoke(this);
                return;
            }

            if (bPrepared)
            {
                return;
            }

            bPrepared = true;
            onPrepare?.Invoke(this, RegisterRPCs_Internal, NetworkStart_Internal, NetworkPost_Internal);
        }

        public void AssignNetworkBehaviour(object networkBehaviour)
        {
            this.networkBehaviour = networkBehaviour;

            // A network behaviour made at runtime has no asset id of its own.
            HawkNetworking.HawkNetworkBehaviour hawkNetworkBehaviour = networkBehaviour as HawkNetworking.HawkNetworkBehaviour;
            if (hawkNetworkBehaviour && string.IsNullOrEmpty(hawkNetworkBehaviour.GetAssetIdRaw()) && !string.IsNullOrEmpty(assetId))
            {
                hawkNetworkBehaviour.SetAssetId_Internal(assetId);
            }
        }

        public object GetNetworkBehaviourRaw()
        {
            return networkBehaviour;
        }

        public string GetAssetIdRaw()
        {
            return assetId;
        }

        public void SetAssetId_Internal(string assetId)
        {
            this.assetId = assetId;
        }

        internal virtual void OnModNetworkReady_Internal()
        {
        }

        internal virtual void OnModDestroy_Internal()
        {
        }

        private void RegisterRPCs_Internal(object networkObject)
        {
            modNetworkObjectInternal = new ModNetworkObject(networkObject);
            subBehaviours = GetSubBehaviours();

            ModRegisterRPCs(modNetworkObjectInternal);
            for (int i = 0; i < subBehaviours.Count; i++)
            {
                subBehaviours[i].RegisterRPCs_Internal(modNetworkObjectInternal);
            }
        }

        private void NetworkStart_Internal(object networkObject)
        {
            ModNetworkStart(modNetworkObjectInternal);
            for (int i = 0; i < subBehaviours.Count; i++)
            {
                subBehaviours[i].NetworkStart_Internal(modNetworkObjectInternal);
            }
        }

        private void NetworkPost_Internal(object networkObject)
        {
            ModNetworkPost(modNetworkObjectInternal);
            for (int i = 0; i < subBehaviours.Count; i++)
            {
                subBehaviours[i].NetworkPost_Internal(modNetworkObjectInternal);
            }

            OnModNetworkReady_Internal();
        }

        /// <summary>
        /// Sub-behaviours in children, inactive ones included, whose nearest ModNetworkBehaviour is
        /// this one; those under a nested networked object belong to it instead.
        /// </summary>
        private List<ModNetworkSubBehaviour> GetSubBehaviours()
        {
            List<ModNetworkSubBehaviour> behaviours = new List<ModNetworkSubBehaviour>();
            GetComponentsInChildren(true, behaviours);
            for (int i = behaviours.Count - 1; i >= 0; i--)
            {
                ModNetworkBehaviour owner = behaviours[i].GetComponentInParent<ModNetworkBehaviour>(true);
                if (!ReferenceEquals(owner, this))
                {
                    behaviours.RemoveAt(i);
                }
            }
            return behaviours;
        }
    }
}
