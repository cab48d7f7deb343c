using System;
using System.Collections;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// A persistent object that runs coroutines which must outlive the object that started them,
    /// and the coroutine helpers the networking code waits with.
    /// </summary>
    [DisallowMultipleComponent]
    public class NetworkCoroutine : MonoBehaviour
    {
        private static NetworkCoroutine instance;

        /// <summary>
        /// The instance, created on first use.
        /// </summary>
        public static NetworkCoroutine Instance
        {
            get
            {
                TouchInstance();
                return instance;
            }
        }

        public static bool InstanceExists
        {
            get { return instance; }
        }

        public static NetworkCoroutine GetRawInstance()
        {
            return instance;
        }

        public static void TouchInstance()
        {
            if (instance == false)
            {
                instance = FindObjectOfType<NetworkCoroutine>();
                if (instance == false)
                {
                    GameObject gameObject = new GameObject(typeof(NetworkCoroutine).Name);
                    instance = gameObject.AddComponent<NetworkCoroutine>();
                    DontDestroyOnLoad(gameObject);
                }
            }
        }

        private void Awake()
        {
            if (instance && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
        }

        public static IEnumerator Wait(float seconds, Action action)
        {
            yield return new WaitForSeconds(seconds);
            action?.Invoke();
        }

        /// <summary>
        /// Waits, a frame at a time, until the network object with this id exists locally, then
        /// passes its behaviour on. Gives up without calling back when the session ends.
        /// </summary>
        public static IEnumerator WaitUntillNetworkObjectAvaliable(uint networkid, Action<HawkNetworkBehaviour> onAvaliable)
        {
            while (true)
            {
                var networkManager = HawkNetworkManager.DefaultInstance;
                if (!networkManager || !networkManager.IsConnected())
                {
                    yield break;
                }

                var networkBehaviour = networkManager.FindNetworkBehaviour(networkid);
                if (networkBehaviour)
                {
                    onAvaliable?.Invoke(networkBehaviour);
                    yield break;
                }

                yield return null;
            }
        }

        /// <summary>
        /// As above, passing on the T on the object's behaviour (or on its GameObject).
        /// </summary>
        public static IEnumerator WaitUntillNetworkObjectAvaliable<T>(uint networkid, Action<T> onAvaliable) where T : Component
        {
            T found = null;
            yield return WaitUntillNetworkObjectAvaliable(networkid, delegate (HawkNetworkBehaviour networkBehaviour)
            {
                found = networkBehaviour as T;
                if (!found)
                {
                    found = networkBehaviour.GetComponent<T>();
                }
            });

            if (found)
            {
                onAvaliable?.Invoke(found);
            }
        }
    }
}
