using System;
using ModWobblyLife.Network;
using UnityEngine;

namespace ModWobblyLife
{
    /// <summary>
    /// What the game's camera focus calls back into the mod with.
    /// </summary>
    public class ModCameraFocusCallbacks
    {
        public Action<ModPlayerController> onFocusCamera;
        public Action<ModPlayerController> OnUnfocusCamera;
        public Action<ModGameplayCamera, Transform> updateCamera;
    }

    /// <summary>
    /// A mod camera view. On Awake the game puts a camera focus beside it; while a player looks
    /// through it the camera is placed each frame by UpdateCamera, which by default puts it where
    /// this object is.
    /// </summary>
    public class ModCameraFocus : ModNetworkSubBehaviour
    {
        public static event Action<ModCameraFocus> onPrepare;

        [SerializeField]
        private bool bResetFOVOnFocus = true;

        [SerializeField]
        private bool bFOVChangeAllowed = false;

        [NonSerialized]
        private CameraFocus cameraFocus;

        [NonSerialized]
        private ModCameraFocusCallbacks callbacks;

        private void Awake()
        {
            onPrepare?.Invoke(this);
        }

        public void AssignCameraFocus(CameraFocus cameraFocus)
        {
            this.cameraFocus = cameraFocus;
        }

        public ModCameraFocusCallbacks GetInternalCallbacks()
        {
            if (callbacks == null)
            {
                callbacks = new ModCameraFocusCallbacks();
                callbacks.onFocusCamera = OnFocusCamera;
                callbacks.OnUnfocusCamera = OnUnfocusCamera;
                callbacks.updateCamera = UpdateCamera;
            }
            return callbacks;
        }

        public virtual bool ShouldResetFOVOnFocus()
        {
            return bResetFOVOnFocus;
        }

        public virtual bool IsFOVChangeAllowed()
        {
            return bFOVChangeAllowed;
        }

        protected virtual void OnFocusCamera(ModPlayerController playerController)
        {
        }

        protected virtual void OnUnfocusCamera(ModPlayerController playerController)
        {
        }

        protected virtual void UpdateCamera(ModGameplayCamera gameplayCamera, Transform cameraTransform)
        {
            cameraTransform.SetPositionAndRotation(transform.position, transform.rotation);
        }
    }

    /// <summary>
    /// Marks a gameplay camera to mods.
    /// </summary>
    public class ModGameplayCamera : MonoBehaviour
    {
    }
}
