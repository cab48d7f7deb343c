/*
 * Each racer sees the marker through the required PlayerVisibilityRenderer, which Show, Hide and
 * HideAll pass their calls to. The trigger handler turns the collider that entered into a
 * PlayerCharacter and raises onPlayerReachedNode. The class keeps no lap or order state, so
 * subscribers decide whether this was the node the racer needed.
 */
using System;
using UnityEngine;

/// <summary>
/// A checkpoint of a race track: shown per player with the material for its place in the
/// player's route, and reporting every player character (or the driver of a vehicle) that
/// passes through its trigger.
/// </summary>
[RequireComponent(typeof(PlayerVisibilityRenderer))]
public class RaceJobMarkerNode : MonoBehaviour
{
    /// <summary>
    /// Raised with this node and the character, so a single handler can serve every node of the
    /// track.
    /// </summary>
    public Action<RaceJobMarkerNode, PlayerCharacter> onPlayerReachedNode;

    [SerializeField]
    private Renderer markerRenderer;

    private PlayerVisibilityRenderer visibilityRenderer;

    private void Awake()
    {
        visibilityRenderer = GetComponent<PlayerVisibilityRenderer>();
    }

    public void Show(Material material, PlayerController playerController)
    {
        if (markerRenderer && material)
        {
            // The material is set on the renderer itself, not per player, so the last Show call
            // decides it for every viewer; a null material leaves the current one.
            markerRenderer.sharedMaterial = material;
        }
        if (visibilityRenderer)
        {
            visibilityRenderer.Show(playerController);
        }
    }

    public void Hide(PlayerController playerController)
    {
        if (visibilityRenderer)
        {
            visibilityRenderer.Hide(playerController);
        }
    }

    public void HideAll()
    {
        // HideAll can be called before Awake has cached the component, since Awake does not run
        // while the object is inactive, so it is fetched here.
        if (!visibilityRenderer)
        {
            visibilityRenderer = GetComponent<PlayerVisibilityRenderer>();
        }
        if (visibilityRenderer)
        {
            visibilityRenderer.HideAll();
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        PlayerCharacter playerCharacter = null;

        // Body colliders are checked first, so a character on foot is reported directly. A vehicle
        // is tried only when no PlayerBody is found, and then only its driver counts; a vehicle
        // without a driver reports nothing.
        PlayerBody playerBody = other.gameObject.GetComponentInParent<PlayerBody>();
        if (playerBody)
        {
            playerCharacter = playerBody.GetPlayerCharacter();
        }
        else
        {
            PlayerVehicle playerVehicle = other.gameObject.GetComponentInParent<PlayerVehicle>();
            PlayerController driver = playerVehicle ? playerVehicle.GetDriverPlayerController() : null;
            if (driver)
            {
                playerCharacter = driver.GetPlayerCharacter();
            }
        }

        if (playerCharacter)
        {
            onPlayerReachedNode?.Invoke(this, playerCharacter);
        }
    }
}
