/*
 * Camera focus that hands its behaviour to mod code. AssignModCameraFocus supplies a mod component
 * and a set of callbacks; this must happen before the focus is used, because the overrides
 * dereference both. Focus and unfocus can reset and lock the field of view, a copied focus works
 * on its own clone of the mod component, and UpdateCamera only forwards to the mod's update
 * callback.
 */
using ModWobblyLife;
using UnityEngine;

public class ModdableCameraFocus : CameraFocus
{
    private ModCameraFocus modCameraFocus;
    private ModCameraFocusCallbacks focusCallbacks;

    public void AssignModCameraFocus(ModCameraFocus modCameraFocus, ModCameraFocusCallbacks focusCallbacks)
    {
        this.modCameraFocus = modCameraFocus;
        this.focusCallbacks = focusCallbacks;
    }
    
    public override void OnFocus(GameplayCamera gameplayCamera)
    {
        base.OnFocus(gameplayCamera);

        if (modCameraFocus.ShouldResetFOVOnFocus() && gameplayCamera)
        {
            // The FOV is locked with this focus as the key while it is focused; OnUnfocus releases
            // that same key and then restores the saved FOV.
            gameplayCamera.SetFOVToDefault(false, true, false);

            //Locked means it can't change
            gameplayCamera.LockFOV(this);
        }
    }

    public override void OnUnfocus(GameplayCamera gameplayCamera)
    {
        base.OnUnfocus(gameplayCamera);
        
        if (modCameraFocus.ShouldResetFOVOnFocus() && gameplayCamera)
        {
            gameplayCamera.UnlockFOV(this);
            
            //Change FOV to save
            gameplayCamera.SetFOVToSave();
        }
    }

    protected override void OnFocusCamera(PlayerController playerController)
    {
        base.OnFocusCamera(playerController);
        
        if (bIsACopy && modCameraFocus)
        {
            // A copied focus clones the mod component onto its own game object and keeps the
            // clone, which OnUnfocusCamera destroys.
            modCameraFocus = modCameraFocus.CopyComponent(gameObject);
        }
        
        focusCallbacks.onFocusCamera?.Invoke(playerController.GetModPlayerController());
    }

    protected override void OnUnfocusCamera(PlayerController playerController)
    {
        base.OnUnfocusCamera(playerController);

        if (bIsACopy && modCameraFocus)
        {
            Destroy(modCameraFocus);
        }
        
        focusCallbacks.OnUnfocusCamera?.Invoke(playerController.GetModPlayerController());
    }

    public override void UpdateCamera(GameplayCamera camera)
    {
        // Passes the camera's ModGameplayCamera component, which is null if the camera has none,
        // along with the camera transform.
        focusCallbacks.updateCamera?.Invoke(camera.gameObject.GetComponent<ModGameplayCamera>(), camera.transform);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        
        // Destroys whichever mod component is referenced at this point, whether it was assigned or
        // copied.
        if (modCameraFocus)
        {
            Destroy(modCameraFocus);
        }
    }

    public override bool IsFOVChangeAllowed()
    {
        // With no mod component, FOV changes are allowed.
        if (!modCameraFocus)
        {
            return true;
        }
        
        return modCameraFocus.IsFOVChangeAllowed();
    }
}
