// Stand-in for the Unity engine's scene load (UnityEngine.SceneManagement): wakes a scene's objects together, Awake and OnEnable of every script in script execution order.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager
    {
        /// <summary>
        /// Stand-in hook: the objects of a scene are built inactive, then woken together, as the
        /// engine does once a scene has loaded: Awake and OnEnable of every script, ordered by
        /// DefaultExecutionOrder (then by creation).
        /// </summary>
        public static void WakeSceneObjects(params GameObject[] roots)
        {
            var scripts = new List<MonoBehaviour>();
            foreach (GameObject root in roots)
            {
                root.m_ActiveSelf = true;
                foreach (GameObject go in EngineLoop.Hierarchy(root))
                    if (go.activeInHierarchy) scripts.AddRange(go.m_Components.OfType<MonoBehaviour>());
            }
            foreach (MonoBehaviour mb in scripts.OrderBy(m => m.m_Order).ThenBy(m => m.m_Sequence).ToList())
                if (!mb.m_Destroyed && mb.gameObject != null && mb.gameObject.activeInHierarchy) EngineLoop.Activate(mb);
        }
    }
}
