/*
 * ModInstance is a lazily created singleton, kept across scene loads, that holds the list of
 * assigned player controllers. Assign and Unassign keep the list free of duplicates and raise the
 * matching event only when it actually changes. Callers read it by iteration or by copying into
 * their own list.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

namespace ModWobblyLife
{
    /// <summary>
    /// The players a mod can see: every ModPlayerController whose game controller has been handed
    /// over, in the order they arrived.
    /// </summary>
    public class ModInstance : MonoBehaviour
    {
        private static ModInstance instance;

        public event Action<ModPlayerController> onAssignedPlayerController;
        public event Action<ModPlayerController> onUnassignedPlayerController;

        /// <summary>
        /// Kept in assignment order with no duplicates; removal keeps the order of the rest.
        /// </summary>
        private readonly List<ModPlayerController> modPlayerControllers = new List<ModPlayerController>();

        public static ModInstance Instance
        {
            get
            {
                if (!instance)
                {
                    GameObject instanceObject = new GameObject(nameof(ModInstance));
                    DontDestroyOnLoad(instanceObject);
                    instance = instanceObject.AddComponent<ModInstance>();
                }
                return instance;
            }
        }

        /// <summary>
        /// Unlike Instance, this never creates the singleton.
        /// </summary>
        public static bool InstanceExists
        {
            get { return instance; }
        }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            // Only the current instance clears the static field, so a replaced instance being
            // destroyed leaves the new one in place.
            if (instance == this)
            {
                instance = null;
            }
        }

        internal void Assign(ModPlayerController modPlayerController)
        {
            // A repeated Assign does nothing and raises no event.
            if (modPlayerControllers.Contains(modPlayerController))
            {
                return;
            }

            modPlayerControllers.Add(modPlayerController);
            onAssignedPlayerController?.Invoke(modPlayerController);
        }

        internal void Unassign(ModPlayerController modPlayerController)
        {
            // Remove returns false for a controller that was never assigned, so no event is raised
            // for it.
            if (modPlayerControllers.Remove(modPlayerController))
            {
                onUnassignedPlayerController?.Invoke(modPlayerController);
            }
        }

        public void IterateModPlayerControllers(Action<ModPlayerController> action)
        {
            for (int i = 0; i < modPlayerControllers.Count; i++)
            {
                action(modPlayerControllers[i]);
            }
        }

        public void GetModPlayerControllers(List<ModPlayerController> controllers)
        {
            // The caller's list is cleared first, so it ends up as an exact copy of the current
            // controllers.
            controllers.Clear();
            controllers.AddRange(modPlayerControllers);
        }

        /// <summary>
        /// Server only: asks the host whether to play the mode again or go back to the lobby.
        /// </summary>
        public void ServerPlayAgainOrReturnToLobby()
        {
            // Does nothing when no default network manager exists or this peer is not the server.
            if (HawkNetworkManager.DefaultInstance && HawkNetworkManager.DefaultInstance.IsServer())
            {
                ArcadeInstance.PlayAgainOrReturnToLobby();
            }
        }
    }
}
