// Stand-in for Unity Addressables (UnityEngine.AddressableAssets.AssetReference and its typed forms): a serialised GUID key into the in-memory registry.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    /// <summary>
    /// A reference to an addressable asset by its GUID. The runtime key is the GUID; it is valid
    /// when it parses as a GUID. Load/Instantiate go through Addressables with that key.
    /// </summary>
    [Serializable]
    public partial class AssetReference : IKeyEvaluator
    {
        [SerializeField]
        private string m_AssetGUID = "";

        [SerializeField]
        private string m_SubObjectName;

        [NonSerialized]
        private AsyncOperationHandle m_Operation;

        public AssetReference()
        {
        }

        public AssetReference(string guid)
        {
            m_AssetGUID = guid;
        }

        public string AssetGUID => m_AssetGUID;

        public string SubObjectName
        {
            get => m_SubObjectName;
            set => m_SubObjectName = value;
        }

        public virtual object RuntimeKey => m_AssetGUID ?? string.Empty;

        public virtual bool RuntimeKeyIsValid()
        {
            return Guid.TryParse(RuntimeKey.ToString(), out _);
        }

        public AsyncOperationHandle OperationHandle => m_Operation;

        public bool IsValid() => m_Operation.IsValid();

        public bool IsDone => m_Operation.IsDone;

        public virtual Object Asset => m_Operation.IsValid() ? m_Operation.Result as Object : null;

        /// <summary>
        /// A second call replaces the stored handle; real Addressables logs an error instead when
        /// the reference already holds a valid one.
        /// </summary>
        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            AsyncOperationHandle<TObject> handle = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            m_Operation = handle;
            return handle;
        }

        public virtual AsyncOperationHandle<SceneInstance> LoadSceneAsync(LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
        {
            AsyncOperationHandle<SceneInstance> handle = Addressables.LoadSceneAsync(RuntimeKey, loadMode, activateOnLoad, priority);
            m_Operation = handle;
            return handle;
        }

        public virtual AsyncOperationHandle<SceneInstance> UnLoadScene()
        {
            return Addressables.UnloadSceneAsync(m_Operation);
        }

        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Vector3 position, Quaternion rotation, Transform parent = null)
        {
            return Addressables.InstantiateAsync(RuntimeKey, position, rotation, parent);
        }

        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Transform parent = null, bool instantiateInWorldSpace = false)
        {
            return Addressables.InstantiateAsync(RuntimeKey, parent, instantiateInWorldSpace);
        }

        public virtual void ReleaseAsset()
        {
            if (m_Operation.IsValid())
            {
                Addressables.Release(m_Operation);
            }
            m_Operation = default;
        }

        public virtual void ReleaseInstance(GameObject obj)
        {
            Addressables.ReleaseInstance(obj);
        }

        public virtual bool ValidateAsset(Object obj) => true;

        public virtual bool ValidateAsset(string path) => true;

        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    [Serializable]
    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid)
        {
        }

        public AssetReferenceT() : base()
        {
        }

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync()
        {
            return LoadAssetAsync<TObject>();
        }

        public override bool ValidateAsset(Object obj) => obj is TObject;
    }

    [Serializable]
    public partial class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid) : base(guid)
        {
        }
    }

    [Serializable]
    public partial class AssetReferenceSprite : AssetReferenceT<Sprite>
    {
        public AssetReferenceSprite(string guid) : base(guid)
        {
        }
    }

    [Serializable]
    public partial class AssetReferenceTexture : AssetReferenceT<Texture>
    {
        public AssetReferenceTexture(string guid) : base(guid)
        {
        }
    }

    [Serializable]
    public partial class AssetLabelReference : IKeyEvaluator
    {
        [SerializeField]
        private string m_LabelString;

        public string labelString
        {
            get => m_LabelString;
            set => m_LabelString = value;
        }

        public object RuntimeKey => m_LabelString ?? string.Empty;

        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_LabelString);
    }
}
