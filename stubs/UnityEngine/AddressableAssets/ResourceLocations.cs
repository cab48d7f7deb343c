// Stand-in for Unity Addressables (UnityEngine.ResourceManagement.ResourceLocations / ResourceProviders / AddressableAssets.ResourceLocators): the location, locator and scene instance types.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }

    internal sealed class RegistryResourceLocation : IResourceLocation
    {
        public string InternalId { get; set; }
        public string PrimaryKey { get; set; }
        public Type ResourceType { get; set; }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    /// <summary>
    /// A scene loaded through Addressables.
    /// </summary>
    public partial struct SceneInstance
    {
        internal Scene m_Scene;

        public Scene Scene => m_Scene;

        /// <summary>
        /// Scenes are activated on load here, so this operation is already done.
        /// </summary>
        public AsyncOperation ActivateAsync()
        {
            // This returns null, where real Addressables returns the operation that activates the
            // scene, so code that waits on the result must allow for null.
            return null;
        }

        public override int GetHashCode() => m_Scene.GetHashCode();
        public override bool Equals(object obj) => obj is SceneInstance s && s.m_Scene == m_Scene;
    }

    public partial struct InstantiationParameters
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public Transform Parent;
        public bool InstantiateInWorldPosition;
        public bool SetPositionRotation;

        public InstantiationParameters(Transform parent, bool instantiateInWorldSpace)
        {
            Position = Vector3.zero;
            Rotation = Quaternion.identity;
            Parent = parent;
            InstantiateInWorldPosition = instantiateInWorldSpace;
            SetPositionRotation = false;
        }

        public InstantiationParameters(Vector3 position, Quaternion rotation, Transform parent)
        {
            Position = position;
            Rotation = rotation;
            Parent = parent;
            InstantiateInWorldPosition = false;
            SetPositionRotation = true;
        }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation> locations);
    }
}
