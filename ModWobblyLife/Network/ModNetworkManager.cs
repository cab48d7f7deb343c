using System;
using HawkNetworking;
using UnityEngine;

namespace ModWobblyLife.Network
{
    /// <summary>
    /// Registers a mod's network prefabs with the game for as long as it exists, and spawns them.
    /// </summary>
    public class ModNetworkManager : MonoBehaviour
    {
        private static ModNetworkManager instance;

        public static event Action<ModNetworkManager> onPrepare;

        public event Action<ModNetworkBehaviour> registerBehaviour;
        public event Action<ModNetworkBehaviour> unregisterBehaviour;

        [SerializeField]
        private ModNetworkBehaviour[] networkPrefabs;

        /// <summary>
        /// The mod's manager; one without prefabs is made when the mod has none.
        /// </summary>
        public static ModNetworkManager Instance
        {
            get
            {
                if (!instance)
                {
                    GameObject managerObject = new GameObject(nameof(ModNetworkManager));
                    instance = managerObject.AddComponent<ModNetworkManager>();
                }
                return instance;
            }
        }

        private void Awake()
        {
            instance = this;

            onPrepare?.Invoke(this);

            if (networkPrefabs != null)
            {
                foreach (ModNetworkBehaviour prefab in networkPrefabs)
                {
                    if (prefab)
                    {
                        prefab.ModPrepare(true);
                        registerBehaviour?.Invoke(prefab);
                    }
                }
            }
        }

        private void OnDestroy()
        {
            if (networkPrefabs != null)
            {
                foreach (ModNetworkBehaviour prefab in networkPrefabs)
                {
                    if (prefab)
                    {
                        unregisterBehaviour?.Invoke(prefab);
                    }
                }
            }

            if (instance == this)
            {
                instance = null;
            }
        }

        public bool IsServer()
        {
            return HawkNetworkManager.DefaultInstance && HawkNetworkManager.DefaultInstance.IsServer();
        }

        /// <summary>
        /// The prefab must be registered. onComplete gets the spawned object's ModNetworkBehaviour,
        /// or null when nothing was spawned.
        /// </summary>
        public void InstantiateNetworkPrefab(GameObject prefab, Action<ModNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null)
        {
            HawkNetworkManager.DefaultInstance.InstantiateNetworkPrefab(prefab, (HawkNetworkBehaviour networkBehaviour) =>
            {
                onComplete?.Invoke(networkBehaviour ? networkBehaviour.GetComponent<ModNetworkBehaviour>() : null);
            }, position, rotation);
        }
    }
}
