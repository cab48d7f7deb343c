/*
 * Gives each local player's camera its own ambient sky color. The color fades toward either a
 * per-player custom color or the shared default, and is written into RenderSettings just before
 * that camera culls. Awake sizes the per-player arrays from the Rewired player count, and Start
 * captures the scene's ambient as the default, so both must run before the camera callback indexes
 * them. Show and ShowDefault only pick the target; the fade happens in the camera callback.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.Rendering;

[UnitySingleton(UnitySingletonAttribute.Type.StaticAlwaysExists, true, "", false, true)]
public class PlayerAmbientManager : UnitySingleton<PlayerAmbientManager>
{
    private Color defaultAmbient;
    private Color[] customAmbient;
    private Color[] currentAmbient;
    private bool[] bUseCustomAmbient;

    protected override void Awake()
    {
        base.Awake();

        // All three arrays are indexed by local player id, so ids must fall in [0, playerCount).
        customAmbient = new Color[ReInput.players.playerCount];
        currentAmbient = new Color[ReInput.players.playerCount];
        bUseCustomAmbient = new bool[ReInput.players.playerCount];
    }

    private void Start()
    {
        defaultAmbient = RenderSettings.ambientSkyColor;

        for (int playerid = 0; playerid < ReInput.players.playerCount; playerid++)
        {
            customAmbient[playerid] = defaultAmbient;
            currentAmbient[playerid] = defaultAmbient;
        }
    }

    private void OnEnable()
    {
        if (UnitySingleton<GameplayCameraManager>.Instance)
        {
            // Subscribes only if the camera manager exists when this component is enabled.
            UnitySingleton<GameplayCameraManager>.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<GameplayCameraManager>.InstanceExists)
        {
            UnitySingleton<GameplayCameraManager>.Instance.onCameraPreCull.RemoveCallback(OnCameraPreCull);
        }
    }

    private void OnCameraPreCull(GameplayCamera camera)
    {
        if (!camera.GetPlayerController())
        {
            return;
        }

        int localPlayerid = camera.GetPlayerController().GetLocalPlayerid();

        // Color.Lerp clamps t to [0,1], so each call moves deltaTime of the remaining distance:
        // going from black to white with deltaTime 0.02 gives 0.02 after one call and 0.0396 after
        // two, an easing fade that never overshoots.
        if (bUseCustomAmbient[localPlayerid])
        {
            currentAmbient[localPlayerid] = Color.Lerp(currentAmbient[localPlayerid], customAmbient[localPlayerid], Time.deltaTime);
        }
        else
        {
            currentAmbient[localPlayerid] = Color.Lerp(currentAmbient[localPlayerid], defaultAmbient, Time.deltaTime);
        }

        // RenderSettings is global, so writing it before each camera culls lets split-screen
        // players see different ambients in the same frame.
        RenderSettings.ambientSkyColor = currentAmbient[localPlayerid];
    }

    public void Show(PlayerController playerController, Color color)
    {
        if (!playerController.IsLocal())
        {
            return;
        }

        int localPlayerid = playerController.GetLocalPlayerid();

        bUseCustomAmbient[localPlayerid] = true;
        customAmbient[localPlayerid] = color;
    }

    public void ShowDefault(PlayerController playerController)
    {
        if (playerController == null || !playerController.IsLocal())
        {
            return;
        }

        int localPlayerid = playerController.GetLocalPlayerid();

        // The custom color is kept but ignored, and the player fades back to the default.
        bUseCustomAmbient[localPlayerid] = false;
    }

    /// <summary>
    /// Players not using a custom color fade to the new default over the following frames.
    /// </summary>
    public void SetDefault(Color color)
    {
        defaultAmbient = color;
    }
}
