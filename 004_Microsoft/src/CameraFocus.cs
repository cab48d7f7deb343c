/*
 * Abstract base for behaviours that take over a player's GameplayCamera, which calls UpdateCamera
 * on its current focus. FocusCamera binds a focus to a player, points the player's gameplay camera
 * at it and raises onFocusCamera; UnfocusCamera releases it and raises onUnfocusCamera. An
 * instance has one owning local player at a time, so a second player receives a flagged copy of
 * the component, which is destroyed when that player unfocuses. HandleCollision is a shared helper
 * that pushes a desired camera position out of geometry, and Mod_Convert adapts mod-side focus
 * objects into this type.
 */
using ModWobblyLife;
using UnityEngine;

public abstract class CameraFocus : HawkNetworking.HawkNetworkSubBehaviour
{
    /// <summary>
    /// Scale for raw look-axis deltas used by subclasses; CameraFocusFree multiplies both look axes
    /// by it.
    /// </summary>
    protected const float RotationSpeed = 5.0f;

    /// <summary>
    /// Read through IsUsingCharacterCutoff; serialized so each prefab can choose its own setting.
    /// </summary>
    [SerializeField] private bool bUseCharacterCutoff = true;
    
    public System.Action<PlayerController> onFocusCamera, onUnfocusCamera;
    
    protected PlayerController playerController;
    protected GameplayCamera gameplayCamera;

    /// <summary>
    /// The player that currently owns this instance. UnfocusCamera clears it, while
    /// playerController and gameplayCamera keep their last values.
    /// </summary>
    protected PlayerController localPlayer;
    /// <summary>
    /// Set only on components created by FocusCamera for a second player; UnfocusCamera destroys
    /// those.
    /// </summary>
    protected bool bIsACopy;
    
    public abstract void UpdateCamera(GameplayCamera camera);
    
    /// <summary>
    /// Returns null for a null mod object. Otherwise it reuses a CameraFocus already on the same
    /// GameObject, or adds a ModdableCameraFocus wired to the mod's internal callbacks. In either
    /// case it tells the mod object which focus represents it.
    /// </summary>
    public static CameraFocus Mod_Convert(ModCameraFocus modCameraFocus)
    {
        CameraFocus cameraFocus = null;
        if (modCameraFocus)
        {
            cameraFocus = modCameraFocus.GetComponent<CameraFocus>();
            if (cameraFocus)
            {
                modCameraFocus.AssignCameraFocus(cameraFocus);
            }
            else
            {
                ModdableCameraFocus moddableCameraFocus = modCameraFocus.gameObject.AddComponent<ModdableCameraFocus>();
                if (moddableCameraFocus)
                {
                    moddableCameraFocus.AssignModCameraFocus(modCameraFocus, modCameraFocus.GetInternalCallbacks());
                    modCameraFocus.AssignCameraFocus(moddableCameraFocus);
                }
                cameraFocus = moddableCameraFocus;
            }
        }
        return cameraFocus;
    }

    #region MonoBehaviours
    protected virtual void Awake()
    {
        
    }
    
    /// <summary>
    /// Runs the same unfocus hooks a normal release would, so subclasses release FOV locks or
    /// sounds even when destroyed while still focused.
    /// </summary>
    protected virtual void OnDestroy()
    {
        if (gameplayCamera != null)
        {
            OnUnfocus(gameplayCamera);
        }
        if (playerController != null)
        {
            OnUnfocusCamera(playerController);
        }
    }
    #endregion
    
    /// <summary>
    /// Passing bFocusGameplayCamera false still records the player and fires onFocusCamera, but
    /// leaves the gameplay camera's focus unchanged.
    /// </summary>
    public void FocusCamera(PlayerController playerController, bool bFocusGameplayCamera = true)
    {
        if (!playerController)
        {
            return;
        }
        
        // If already focused by another player's camera, use a copy of this script
        if (localPlayer && localPlayer != playerController)
        {
            // The copy is handed to the second player, and this instance keeps its current owner.
            CameraFocus copyOfCameraFocus = this.CopyComponent<CameraFocus>(gameObject);
            if (copyOfCameraFocus)
            {
                copyOfCameraFocus.bIsACopy = true;
                playerController.SetOwnerCameraFocus(copyOfCameraFocus, false);
            }
        }
        else
        {
            localPlayer = playerController;
            this.playerController = playerController;
            gameplayCamera = playerController.GetGameplayCamera();
            if (gameplayCamera && bFocusGameplayCamera)
            {
                gameplayCamera.SetCameraFocus(this);
            }
            OnFocusCamera(playerController);
        }
    }
    
    protected virtual void OnFocusCamera(PlayerController playerController)
    {
        onFocusCamera?.Invoke(playerController);
    }

    public void UnfocusCamera(PlayerController playerController)
    {
        if (playerController == localPlayer)
        {
            localPlayer = null;
        }
        
        // Destroy is deferred to the end of the frame, so the unfocus event below still fires on
        // the copy.
        if (bIsACopy)
        {
            Destroy(this);
        }
        OnUnfocusCamera(playerController);
    }
    
    protected virtual void OnUnfocusCamera(PlayerController playerController)
    {
        onUnfocusCamera?.Invoke(playerController);
    }

    public virtual void OnFocus(GameplayCamera gameplayCamera)
    {
        
    }

    public virtual void OnUnfocus(GameplayCamera gameplayCamera)
    {
        
    }
    
    public HawkNetworking.HawkNetworkObject GetNetworkObject()
    {
        return networkObject;
    }

    public bool IsUsingCharacterCutoff()
    {
        return bUseCharacterCutoff;
    }

    public virtual bool IsFOVChangeAllowed()
    {
        return true;
    }

    public void SetUsingCharacterCutoff(bool bUseCharacterCutoff)
    {
        this.bUseCharacterCutoff = bUseCharacterCutoff;
    }

    /// <summary>
    /// Moves targetCamPosition out of collision in two stages and returns true if either stage
    /// changed it. distance is the hit distance of the first linecast, or 0 when that line is
    /// clear.
    /// </summary>
    protected virtual bool HandleCollision(GameplayCamera camera, Vector3 targetPosition, out float distance, ref Vector3 targetCamPosition, bool bIgnoreGameObjectLayer = false)
    {
        int layerMask = (int)camera.GetCollisionLayerMask();
        if (bIgnoreGameObjectLayer)
        {
            // Clears this object's own layer bit; for layer 8 that removes 1<<8 = 256 from the
            // mask.
            layerMask &= ~(1 << gameObject.layer);
        }

        bool bCollided = false;
        distance = 0.0f;
        
        if (Physics.Linecast(targetPosition, targetCamPosition, out RaycastHit hitInfo, layerMask, QueryTriggerInteraction.Ignore))
        {             
            // Places the camera 0.51 units in front of the hit surface along its normal, rather
            // than on the surface.
            Vector3 extraOffset = hitInfo.normal * 0.51f;
            Vector3 finalPos = hitInfo.point + extraOffset;
            distance = hitInfo.distance;
            targetCamPosition = finalPos;
            
            bCollided = true;
        }
        
        Camera cameraComponent = camera.GetCamera();
        Vector3 originalPosition = cameraComponent.transform.position;
        // The camera is moved temporarily so ViewportToWorldPoint gives near-plane points at the
        // candidate position. The original position is restored at the end.
        cameraComponent.transform.position = targetCamPosition;
        Vector3 nearClipPoint = cameraComponent.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, cameraComponent.nearClipPlane));
        // Viewport 1.1 lies just beyond the top-right edge, so this line from the near-plane
        // centre crosses that corner. The next three checks use the other diagonals.
        Vector3 nearClipFarPosition = cameraComponent.ViewportToWorldPoint(new Vector3(1.1f, 1.1f, cameraComponent.nearClipPlane));
        if (Physics.Linecast(nearClipPoint, nearClipFarPosition, out hitInfo, layerMask, QueryTriggerInteraction.Ignore))
        {
            // Each hit moves the candidate 0.3 units from the hit point toward the near-plane
            // centre. The centre is recomputed before the next corner test, so the corrections add
            // up.
            Vector3 offsetVector = (nearClipPoint - hitInfo.point).normalized * 0.3f;
            targetCamPosition += offsetVector;
            cameraComponent.transform.position = targetCamPosition;
            nearClipPoint = cameraComponent.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, cameraComponent.nearClipPlane));            
            bCollided = true;
        }
        
        Vector3 nearClipFar2 = cameraComponent.ViewportToWorldPoint(new Vector3(1.1f, -0.1f, cameraComponent.nearClipPlane));
        if (Physics.Linecast(nearClipPoint, nearClipFar2, out hitInfo, layerMask, QueryTriggerInteraction.Ignore))
        {
            Vector3 offsetVector = (nearClipPoint - hitInfo.point).normalized * 0.3f;
            targetCamPosition += offsetVector;
            cameraComponent.transform.position = targetCamPosition;
            nearClipPoint = cameraComponent.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, cameraComponent.nearClipPlane));            
            bCollided = true;
        }
        
        Vector3 nearClipFar3 = cameraComponent.ViewportToWorldPoint(new Vector3(-0.1f, 1.1f, cameraComponent.nearClipPlane));
        if (Physics.Linecast(nearClipPoint, nearClipFar3, out hitInfo, layerMask, QueryTriggerInteraction.Ignore))
        {
            Vector3 offsetVector = (nearClipPoint - hitInfo.point).normalized * 0.3f;
            targetCamPosition += offsetVector;
            cameraComponent.transform.position = targetCamPosition;
            nearClipPoint = cameraComponent.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, cameraComponent.nearClipPlane));       
            bCollided = true;
        }
        
        Vector3 nearClipFar4 = cameraComponent.ViewportToWorldPoint(new Vector3(-0.1f, -0.1f, cameraComponent.nearClipPlane));
        if (Physics.Linecast(nearClipPoint, nearClipFar4, out hitInfo, layerMask, QueryTriggerInteraction.Ignore))
        {
            // The last corner needs no recomputed centre, because no test follows it.
            Vector3 offsetVector = (nearClipPoint - hitInfo.point).normalized * 0.3f;
            targetCamPosition += offsetVector;
            bCollided = true;
        }
        
        // Restores the real camera, so only targetCamPosition carries the result.
        cameraComponent.transform.position = originalPosition;
        return bCollided;
    }
}
