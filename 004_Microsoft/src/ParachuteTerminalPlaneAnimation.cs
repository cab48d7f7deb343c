/*
 * Drives a plane cutscene for one player. Set takes over that player's camera focus and blocks
 * local respawning. Animation events then request the parachute spawn, hand the camera back to the
 * player and destroy this object. After the spawn request, Update blends the cutscene camera from
 * its start pose toward a point behind and above the player's hips.
 */
using UnityEngine;

public class ParachuteTerminalPlaneAnimation : MonoBehaviour
{
    [SerializeField]
    private PlayerVisibilityRenderer playerVisibilityRenderer;
    [SerializeField]
    private CameraFocusLookAt cameraFocus;
    private ParachuteTerminalParachuteArea parachuteArea;
    private PlayerController playerController;
    private bool bRequestedPlayerSpawn;
    private float timeSinceRequestedSpawn;
    private Vector3 cameraPosStart;
    /// <summary>
    /// Captured in Start as the origin of the camera blend.
    /// </summary>
    private Quaternion cameraRotStart;

    private void Start()
    {
        cameraPosStart = cameraFocus.transform.position;
        cameraRotStart = cameraFocus.transform.rotation;
    }

    private void OnDestroy()
    {
        if (playerController)
        {
            // Lifts the respawn block that Set added under this component as the key.
            playerController.SetAllowedToRespawnLocal(this, true);
        }
    }
    // Animation for camera movement
    private void Update()
    {
        if (bRequestedPlayerSpawn)
        {
            // Seconds since the spawn request minus a 0.5 s hold. For example, 1.0 s after the
            // request the value is 0.5, so the camera is halfway.
            float time = (Time.time - timeSinceRequestedSpawn);
            time -= 0.5f;
            if (time > 0.0f)
            {
                // Lerp and Slerp clamp the factor to 1, so from 1.5 s onward the camera sits at
                // the target and keeps following the hips.
                float duration = time / 1.0f;
                if (playerController)
                {
                    PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
                    if (playerCharacter)
                    {
                        Rigidbody hipRigidbody = playerCharacter.GetHipRigidbody();
                        if (hipRigidbody)
                        {
                            // The target is 1.5 units behind and 1.5 above the hip, and the
                            // rotation aims from the camera's current position to one unit above
                            // the hip.
                            Vector3 center = hipRigidbody.transform.position - hipRigidbody.transform.forward * 1.5f + hipRigidbody.transform.up * 1.5f;
                            Quaternion rotation = Quaternion.LookRotation(hipRigidbody.transform.position + hipRigidbody.transform.up - cameraFocus.transform.position, Vector3.up);
                            Vector3 position = Vector3.Lerp(cameraPosStart, center, duration);
                            Quaternion slerp = Quaternion.Slerp(cameraRotStart, rotation, duration);
                            cameraFocus.transform.SetPositionAndRotation(position, slerp);
                        }
                    }
                }
            }
        }
    }

    private void AnimationEvent_SpawnPlayer()
    {
        if (parachuteArea)
        {
            parachuteArea.ClientRequestSpawnFromAnimation(playerController);
        }
        bRequestedPlayerSpawn = true;
        timeSinceRequestedSpawn = Time.time;
    }

    private void AnimationEvent_CameraFocusOnPlayer()
    {
        // Hands the camera back only if nothing else has replaced this focus in the meantime.
        if (playerController && playerController.GetCurrentCameraFocus() == cameraFocus)
        {
            playerController.SetOwnerCameraFocusPlayer();
        }
    }

    private void AnimationEvent_Destroy()
    {
        AddressablesHelper.DestroyRelease(gameObject);
    }

    public void Set(PlayerController playerController, ParachuteTerminalParachuteArea parachuteArea)
    {
        this.playerController = playerController;
        this.parachuteArea = parachuteArea;
        if (playerController)
        {
            playerController.SetAllowedToRespawnLocal(this, false);
            if (cameraFocus)
            {
                playerController.SetOwnerCameraFocus(cameraFocus, true);
            }
            if (playerVisibilityRenderer)
            {
                playerVisibilityRenderer.Show(playerController);
            }
        }
    }
}
