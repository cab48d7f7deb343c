/*
 * Each ModGUIDComponent keeps its id as a serialized string and, on Awake, hands itself to the
 * manager singleton, which passes it to every setup callback. Callbacks must be added to the
 * manager before components wake, or they miss those components. The manager is created on first
 * use and kept across scene loads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ModWobblyLife
{
    /// <summary>
    /// A stable id for a mod object; the game mirrors it with its own id component.
    /// </summary>
    [DisallowMultipleComponent]
    public class ModGUIDComponent : MonoBehaviour
    {
        [SerializeField]
        private string guid;

        private Action<ModGUIDComponent, Guid> onGuidChanged;

        private void Awake()
        {
            ModGUIDComponentManager.Instance.Setup(this);
        }

        /// <summary>
        /// Guid.Empty when unset or not a GUID.
        /// </summary>
        public Guid GetGUID()
        {
            // The return value is ignored: a failed parse leaves value as Guid.Empty.
            Guid.TryParse(guid, out Guid value);
            return value;
        }

        public void SetGUID(Guid value)
        {
            // Guid.ToString gives the hyphenated 36-character form, which GetGUID parses back to
            // the same value.
            guid = value.ToString();
            // Only SetGUID raises this; a value loaded from the inspector does not.
            onGuidChanged?.Invoke(this, value);
        }

        public void AddGuidChangedCallback(Action<ModGUIDComponent, Guid> callback)
        {
            onGuidChanged += callback;
        }
    }

    /// <summary>
    /// Tells the game about each ModGUIDComponent as it wakes.
    /// </summary>
    public class ModGUIDComponentManager : MonoBehaviour
    {
        private static ModGUIDComponentManager instance;

        private Action<ModGUIDComponent> onSetup;

        public static ModGUIDComponentManager Instance
        {
            get
            {
                // Unity's null check, so a destroyed manager is replaced by a new one.
                if (!instance)
                {
                    GameObject managerObject = new GameObject(nameof(ModGUIDComponentManager));
                    DontDestroyOnLoad(managerObject);
                    instance = managerObject.AddComponent<ModGUIDComponentManager>();
                }
                return instance;
            }
        }

        private void Awake()
        {
            // AddComponent runs Awake at once, so instance is already set when the getter assigns
            // it; a manager placed in a scene also takes over here.
            instance = this;
        }

        public void AddSetupCallback(Action<ModGUIDComponent> callback)
        {
            onSetup += callback;
        }

        public void RemoveSetupCallback(Action<ModGUIDComponent> callback)
        {
            onSetup -= callback;
        }

        internal void Setup(ModGUIDComponent component)
        {
            onSetup?.Invoke(component);
        }
    }
}
