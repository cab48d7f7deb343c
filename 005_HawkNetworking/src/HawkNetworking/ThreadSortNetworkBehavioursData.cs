using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// A scene's behaviours to be sorted off the main thread into an order that host and client
    /// agree on: by GameObject name (ordinal), then by position x, y, z, and otherwise in the order
    /// collected. The names and positions are read on the main thread when networkBehaviours is
    /// set; Run only sorts them. onComplete is called back on the main thread.
    /// </summary>
    public class ThreadSortNetworkBehavioursData
    {
        public int sceneHashCode;
        public int instanceid;
        public Action<ThreadSortNetworkBehavioursData> onComplete;

        private List<HawkNetworkBehaviour> behaviours;
        private List<ThreadSortNetworkBehaviourData> sortKeys = new List<ThreadSortNetworkBehaviourData>();

        public List<HawkNetworkBehaviour> networkBehaviours
        {
            get { return behaviours; }
            set
            {
                behaviours = value;
                sortKeys.Clear();
                if (value == null)
                {
                    return;
                }

                for (int i = 0; i < value.Count; i++)
                {
                    ThreadSortNetworkBehaviourData key = new ThreadSortNetworkBehaviourData();
                    var behaviour = value[i];
                    if (behaviour)
                    {
                        key.gameObjectName = behaviour.gameObject.name;
                        key.gameObjectPosition = behaviour.transform.position;
                    }
                    else
                    {
                        key.gameObjectName = string.Empty;
                    }
                    sortKeys.Add(key);
                }
            }
        }

        public void Run()
        {
            if (behaviours != null && behaviours.Count == sortKeys.Count)
            {
                var order = Enumerable.Range(0, behaviours.Count)
                    .OrderBy(i => sortKeys[i].gameObjectName, StringComparer.Ordinal)
                    .ThenBy(i => sortKeys[i].gameObjectPosition.x)
                    .ThenBy(i => sortKeys[i].gameObjectPosition.y)
                    .ThenBy(i => sortKeys[i].gameObjectPosition.z)
                    .ToList();

                var sortedBehaviours = new List<HawkNetworkBehaviour>(behaviours.Count);
                var sortedKeys = new List<ThreadSortNetworkBehaviourData>(behaviours.Count);
                for (int i = 0; i < order.Count; i++)
                {
                    sortedBehaviours.Add(behaviours[order[i]]);
                    sortedKeys.Add(sortKeys[order[i]]);
                }

                behaviours.Clear();
                behaviours.AddRange(sortedBehaviours);
                sortKeys = sortedKeys;
            }

            MainThreadManager.Run(() => onComplete?.Invoke(this), UpdateMode.Update, true);
        }
    }
}
