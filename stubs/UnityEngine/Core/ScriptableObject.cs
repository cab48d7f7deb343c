// Stand-in for the Unity engine (UnityEngine.ScriptableObject): data assets created in code, with Awake and OnEnable called on creation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        [NonSerialized] internal static readonly List<ScriptableObject> s_Live = new List<ScriptableObject>();

        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type t in asm.GetTypes())
                    if (t.Name == className && typeof(ScriptableObject).IsAssignableFrom(t)) return CreateInstance(t);
            }
            return null;
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            ObjectCloner.FillSerializedDefaults(so);
            s_Live.Add(so);
            EngineLoop.CallIfPresent(so, "Awake");
            EngineLoop.CallIfPresent(so, "OnEnable");
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        /// <summary>
        /// Does nothing in this stub; in Unity it marks the object dirty in the editor.
        /// </summary>
        public void SetDirty() { }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            EngineLoop.CallIfPresent(this, "OnDisable");
            EngineLoop.CallIfPresent(this, "OnDestroy");
            s_Live.Remove(this);
            base.DestroyNow();
        }
    }
}
