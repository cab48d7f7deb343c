/*
 * Connects a mod's player object to the game's player controller. AssignPlayerController stores
 * the controller, subscribes to its spawn and UI events and registers this object with
 * ModInstance. It then works with the network-ready call from ModNetworkBehaviour to gate
 * ModReady. Destruction undoes those subscriptions and the registration. The other methods forward
 * to the controller when one is assigned and otherwise do nothing or return null or false; some
 * also wrap game parts in their mod counterparts.
 */
using System;
using ModWobblyLife.Network;
using ModWobblyLife.UI;
using UnityEngine;

namespace ModWobblyLife
{
    /// <summary>
    /// A mod's side of one player. It is its own network object, spawned before the game's player
    /// controller, which hands itself over with AssignPlayerController. ModReady runs once both
    /// the network setup and that hand-over have happened.
    /// </summary>
    public class ModPlayerController : ModNetworkBehaviour
    {
        /// <summary>
        /// Raised each time the game controller reports a spawned character, passing that
        /// character's mod side, or null when the game passes no character.
        /// </summary>
        public event Action<ModPlayerController, ModPlayerCharacter> onPlayerCharacterSpawned;

        /// <summary>
        /// This is set only in AssignPlayerController; until then the forwarding methods below do
        /// nothing or return null or false.
        /// </summary>
        [NonSerialized]
        private PlayerController playerController;

        [NonSerialized]
        private bool bNetworkReady;

        /// <summary>
        /// This flag makes ModReady run at most once, at whichever of the two readiness paths
        /// finishes second.
        /// </summary>
        [NonSerialized]
        private bool bModReady;

        protected virtual void ModReady()
        {
        }

        /// <summary>
        /// This can run more than once: at hand-over if the UI already exists, and again each time
        /// the controller raises onPlayerBasedUIAssigned.
        /// </summary>
        protected virtual void OnPlayerBasedUIAssigned()
        {
        }

        public void AssignPlayerController(PlayerController playerController)
        {
            this.playerController = playerController;

            // These subscriptions come before the UI check below, so a UI assigned from this point
            // on is reported through the event.
            playerController.onPlayerSpawned += OnPlayerSpawned;
            playerController.onPlayerBasedUIAssigned += OnPlayerBasedUIAssigned_Internal;

            // This registration is undone in OnModDestroy_Internal.
            ModInstance.Instance.Assign(this);

            // The player UI may have been given to the controller before it found this object.
            if (playerController.GetPlayerBasedUI())
            {
                OnPlayerBasedUIAssigned();
            }

            // If network setup has already finished, ModReady runs from here; otherwise it waits
            // for OnModNetworkReady_Internal.
            TryModReady();
        }

        internal override void OnModNetworkReady_Internal()
        {
            bNetworkReady = true;
            // This is reached at the end of NetworkPost, after the sub-behaviours' phases.
            // ModReady fires now only if a controller has already been assigned.
            TryModReady();
        }

        internal override void OnModDestroy_Internal()
        {
            // With no assigned controller there are no subscriptions to remove.
            if (playerController)
            {
                playerController.onPlayerSpawned -= OnPlayerSpawned;
                playerController.onPlayerBasedUIAssigned -= OnPlayerBasedUIAssigned_Internal;
            }

            // InstanceExists is checked so that Unassign is called only when a mod instance is
            // present.
            if (ModInstance.InstanceExists)
            {
                ModInstance.Instance.Unassign(this);
            }
        }

        private void TryModReady()
        {
            // Example: network post runs first, sets bNetworkReady and returns here because
            // playerController is null. AssignPlayerController then calls in, finds both
            // conditions met and runs ModReady. Any later call returns on bModReady.
            if (bModReady || !bNetworkReady || !playerController)
            {
                return;
            }

            bModReady = true;
            ModReady();
        }

        private void OnPlayerSpawned(PlayerController playerController, PlayerCharacter playerCharacter)
        {
            // The game's character is translated to its mod side before the event is raised.
            onPlayerCharacterSpawned?.Invoke(this, playerCharacter ? playerCharacter.GetModPlayerCharacter() : null);
        }

        private void OnPlayerBasedUIAssigned_Internal(PlayerBasedUI playerBasedUI)
        {
            OnPlayerBasedUIAssigned();
        }

        public PlayerController GetPlayerControllerRaw()
        {
            return playerController;
        }

        public ModPlayerCharacter GetPlayerCharacter()
        {
            PlayerCharacter playerCharacter = playerController ? playerController.GetPlayerCharacter() : null;
            return playerCharacter ? playerCharacter.GetModPlayerCharacter() : null;
        }

        public Transform GetPlayerTransform()
        {
            return playerController ? playerController.GetPlayerTransform() : null;
        }

        public bool IsLocal()
        {
            return playerController && playerController.IsLocal();
        }

        public void SetOwnerCameraFocus(ModCameraFocus cameraFocus)
        {
            // The mod focus is converted first. If the conversion yields nothing, or no controller
            // is assigned, the current focus is left as it is.
            CameraFocus focus = CameraFocus.Mod_Convert(cameraFocus);
            if (playerController && focus)
            {
                playerController.SetOwnerCameraFocus(focus);
            }
        }

        public void SetOwnerCameraFocusPlayer()
        {
            if (playerController)
            {
                playerController.SetOwnerCameraFocusPlayer();
            }
        }

        /// <summary>
        /// This controller is the handle, so the mod's block on respawning is independent of the
        /// game's own blocks.
        /// </summary>
        public void SetAllowedToRespawn(bool value)
        {
            if (playerController)
            {
                // Passing this object as the handle ties the block to this controller; calling
                // again with true lifts only this block.
                playerController.SetAllowedToRespawn(this, value);
            }
        }

        public void ServerSetAllowedCustomClothingAbilities(bool bAllowed)
        {
            if (playerController)
            {
                playerController.ServerSetAllowedCustomClothingAbilities(bAllowed);
            }
        }

        /// <summary>
        /// Only a game-side moddable player controller has a sandbox UI.
        /// </summary>
        public void ServerSetSandboxUIEnabled(bool bEnabled)
        {
            // For any other controller type, this call does nothing.
            ModdablePlayerController moddablePlayerController = playerController as ModdablePlayerController;
            if (moddablePlayerController)
            {
                moddablePlayerController.ServerSetSandboxUIEnabled(bEnabled);
            }
        }

        public ModPlayerControllerSpectate GetModPlayerControllerSpectate()
        {
            // With no controller, null is passed on to ModComponentLink.Get, as in the three
            // getters below.
            PlayerControllerSpectate spectate = playerController ? playerController.GetPlayerControllerSpectate() : null;
            return ModComponentLink.Get<ModPlayerControllerSpectate, PlayerControllerSpectate>(spectate);
        }

        public ModPlayerControllerInputManager GetModPlayerControllerInputManager()
        {
            PlayerControllerInputManager inputManager = playerController ? playerController.GetPlayerControllerInputManager() : null;
            return ModComponentLink.Get<ModPlayerControllerInputManager, PlayerControllerInputManager>(inputManager);
        }

        public ModPlayerControllerInteractor GetControllerInteractor()
        {
            PlayerControllerInteractor interactor = playerController ? playerController.GetPlayerControllerInteractor() : null;
            return ModComponentLink.Get<ModPlayerControllerInteractor, PlayerControllerInteractor>(interactor);
        }

        public ModPlayerControllerUI GetModPlayerControllerUI()
        {
            PlayerControllerUI controllerUI = playerController ? playerController.GetPlayerControllerUI() : null;
            return ModComponentLink.Get<ModPlayerControllerUI, PlayerControllerUI>(controllerUI);
        }
    }
}
