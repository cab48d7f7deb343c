/*
 * Provides the base component for networked objects. It binds the component to its
 * HawkNetworkObject and runs the setup callbacks in a fixed order: its own, then its subscribers,
 * then its sub-behaviours. It also stores the identity the manager uses to pair it with the remote
 * copy, which is either a scene path hash plus a per-scene code or the spawn message of a spawned
 * prefab. Scene registration calls InitializeSceneObject before Initialize, and spawning calls
 * SetSpawnNetworkPrefabMessage and SetIsSpawnedObject before it. Release breaks the link after the
 * manager has unassigned the object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HawkNetworking
{
    [DisallowMultipleComponent]
    public abstract partial class HawkNetworkBehaviour : MonoBehaviour
    {
        private static bool ManagerInit = false;
        private static HawkNetworkManager ManagerSingleton;

        public HawkNetworkObject networkObject;
        public HawkAction<HawkNetworkObject> networkStart = new HawkAction<HawkNetworkObject>();
        public HawkAction<HawkNetworkObject> registerRPCs = new HawkAction<HawkNetworkObject>();
        public HawkAction<HawkNetworkObject> networkPost = new HawkAction<HawkNetworkObject>();
        public HawkAction<HawkNetworkBehaviour> onDestroy = new HawkAction<HawkNetworkBehaviour>();

        [HawkReadOnly]
        [SerializeField]
        private string assetID;
        /// <summary>
        /// Both scene fields stay -1 until InitializeSceneObject runs. Scene registration numbers
        /// codes from 1, so -1 can only mean the object is not a scene object.
        /// </summary>
        private int originalSceneHashCode = -1;  
        private int unqiueSceneCode = -1;  

        private bool bSendTransform;

        /// <summary>
        /// Set for local-only copies. IsInitialized then reports true with no network object, so
        /// Initialize will never attach one.
        /// </summary>
        private bool bFakeInitialize = false;
        private bool bIsSpawnedObject;
        private bool bUnityDestroyed;
        /// <summary>
        /// A copy of the spawn message the host sent or built for this object. OnSetupPlayer
        /// replays it unchanged to players who join later.
        /// </summary>
        private HawkSpawnNetworkPrefab spawnNetworkPrefabMessage;
        

        protected virtual void Awake()
        {
        }

        protected virtual void Start()
        {

        }

        protected virtual void OnValidate()
        {
        }

        /// <summary>
        /// Runs setup in this order: RPC registration, NetworkStart,
        /// networkObject.Initialize(this), then NetworkPost. Each phase calls the override first,
        /// then the event subscribers, then the sub-behaviours. A second call does nothing, and so
        /// does a call on a destroyed or fake-initialized component.
        /// </summary>
        public void Initialize(HawkNetworkObject networkObject)
        {
            // !this is Unity's check for a component that has already been destroyed; the C#
            // reference itself is not null.
            if (IsInitialized() || !this)
                return;
            if (bUnityDestroyed)
                return;

            this.networkObject = networkObject;

            var subBehaviours = GetSubBehaviours();

            RegisterRPCs(networkObject);
            registerRPCs.Invoke(networkObject);
            // Sub-behaviours are walked from the end of the GetComponentsInChildren list back to
            // the start. The same reverse order is used in all three phases.
            for (int i = subBehaviours.Count - 1; i >= 0; i--)
                subBehaviours[i].RegisterRPCs(networkObject);

            NetworkStart(networkObject);
            networkStart.Invoke(networkObject);
            for (int i = subBehaviours.Count - 1; i >= 0; i--)
                subBehaviours[i].NetworkStart(networkObject);

            // Briefly activating an inactive object makes Unity run Awake on its components that
            // have not woken yet. This happens before the network object is initialized, and the
            // object is left inactive again afterwards.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
                gameObject.SetActive(false);
            }
            networkObject.Initialize(this);

            NetworkPost(networkObject);
            networkPost.Invoke(networkObject);
            for (int i = subBehaviours.Count - 1; i >= 0; i--)
                subBehaviours[i].NetworkPost(networkObject);
        }

        /// <summary>
        /// Collects the IHawkNetworkSubBehaviour components in this hierarchy, including inactive
        /// ones, that belong to this behaviour. A sub-behaviour belongs to the HawkNetworkBehaviour
        /// on its own GameObject, or failing that to the nearest one above it. Sub-behaviours under
        /// a nested network behaviour therefore go to that nested behaviour.
        /// </summary>
        private List<IHawkNetworkSubBehaviour> GetSubBehaviours()
        {
            List<IHawkNetworkSubBehaviour> behaviours = new List<IHawkNetworkSubBehaviour>();
            GetComponentsInChildren(true, behaviours);
            // The list is walked backwards so that RemoveAt does not shift entries that have not
            // been checked yet.
            for (int i = behaviours.Count - 1; i >= 0; i--)
            {
                HawkNetworkBehaviour behaviour = behaviours[i].GetGameObject().GetComponent<HawkNetworkBehaviour>(); 
                // Unity's overloaded == null also treats the editor's placeholder object as no
                // component being found.
                if (behaviour == null)
                {
                    behaviour = behaviours[i].GetGameObject().GetComponentInParent<HawkNetworkBehaviour>(true);
                }
                if (!ReferenceEquals(behaviour, this))
                    behaviours.RemoveAt(i);
            }
            return behaviours;
        }

        public void FakeInitialize()
        {
            bFakeInitialize = true;
        }

        internal void AwaitedObjectRecieved(HawkNetworkBehaviour networkBehaviour)
        {
            OnAwaitedObjectRecieved(networkBehaviour);
        }

        protected virtual void OnAwaitedObjectRecieved(HawkNetworkBehaviour networkBehaviour)
        {

        }

        protected virtual void NetworkStart(HawkNetworkObject networkObject)
        {
        }

        protected virtual void RegisterRPCs(HawkNetworkObject networkObject)
        {
        }

        protected virtual void NetworkPost(HawkNetworkObject networkObject)
        {
        }

        public void Release()
        {
            if (networkObject != null)
            {
                networkObject.Release();
                networkObject = null;
            }

            networkStart.Clear();
            networkStart = null;

            registerRPCs.Clear();
            registerRPCs = null;

            networkPost.Clear();
            networkPost = null;

            onDestroy.Clear();
            onDestroy = null;
        }

        public bool IsInitialized()
        {
            // A fake-initialized behaviour counts as initialized. The manager's Assign then skips
            // registering it.
            return networkObject != null || bFakeInitialize;
        }

        public bool IsFakeInitalized()
        {
            return bFakeInitialize;
        }

        public void InitializeSceneObject(int unqiueSceneCode, int originalSceneHashCode)
        {
            this.originalSceneHashCode = originalSceneHashCode;
            this.unqiueSceneCode = unqiueSceneCode;
        }

        public int GetOriginalSceneHashCode()
        {
            return this.originalSceneHashCode;
        }

        public int GetUniqueSceneCode()
        {
            return this.unqiueSceneCode;
        }

        public bool IsSceneObject()
        {
            return !(this.originalSceneHashCode == -1);
        }

        public bool IsServer()
        {
            return HawkNetworkManager.DefaultInstance.IsServer();
        }

        public bool IsConnected()
        {
            return HawkNetworkManager.DefaultInstance.IsConnected();
        }

        /// <summary>
        /// If assetID does not parse as a Guid, this returns Guid.Empty. RegisterPrefab refuses to
        /// register that value.
        /// </summary>
        public Guid GetAssetId()
        {
            Guid.TryParse(assetID, out Guid guid);
            return guid;
        }

        public string GetAssetIdRaw()
        {
            return assetID;
        }

        public bool IsSpawnedObject()
        {
            return bIsSpawnedObject;
        }

        public void SetSendTransform(bool bSendTransform)
        {
            this.bSendTransform = bSendTransform;
            // Also updates the stored spawn message, so players who join later receive the new
            // flag.
            this.spawnNetworkPrefabMessage.bSendTransform = bSendTransform;
        }

        public bool GetSendTransform()
        {
            return this.bSendTransform;
        }

        public bool IsDestroyed()
        {
            return bUnityDestroyed;
        }

        public void SetIsSpawnedObject(bool bIsSpawnedObject)
        {
            this.bIsSpawnedObject = bIsSpawnedObject;
        }

        internal void SetSpawnNetworkPrefabMessage(HawkSpawnNetworkPrefab spawnNetworkPrefabMessage)
        {
            this.spawnNetworkPrefabMessage = spawnNetworkPrefabMessage;
            this.bSendTransform = spawnNetworkPrefabMessage.bSendTransform;
        }

        internal HawkSpawnNetworkPrefab GetSpawnNetworkPrefabMessage()
        {
            return spawnNetworkPrefabMessage;
        }
    }

    /// <summary>
    /// When present on the same GameObject, it marks the HawkNetworkBehaviour fake-initialized
    /// during Awake. That keeps the behaviour out of network registration.
    /// </summary>
    internal class HawkNetworkBehaviourAutoFakeInitalize : MonoBehaviour
    {
        private void Awake()
        {
            HawkNetworkBehaviour hawkNetworkBehaviour = GetComponent<HawkNetworkBehaviour>();
            if (hawkNetworkBehaviour)
            {
                hawkNetworkBehaviour.FakeInitialize();
            }
        }
    }
}
