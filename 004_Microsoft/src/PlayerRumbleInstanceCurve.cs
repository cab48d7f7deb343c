/*
 * Vibrates a controller from curve data: each update advances elapsed time, samples low and high
 * motor strengths at that time and scales both by the given intensity.
 */
using UnityEngine;

public class PlayerRumbleInstanceCurve : PlayerRumbleInstance
{
    private float time;

    public PlayerRumbleInstanceCurve(PlayerRumbleMode rumbleMode, PlayerRumbleDataScriptableObject data, PlayerController playerController) : base (rumbleMode, data, playerController)
    {
    }

    protected override void OnPlay()
    {
        base.OnPlay();
        // Resetting here makes every Play sample the curve from its start.
        time = 0.0f;
    }

    protected override void OnStop()
    {
        base.OnStop();
    }

    protected override void OnUpdate(PlayerControllerInputManager inputManager, float deltaTime, float intensity)
    {
        PlayerRumbleDataCurveScriptableObject data = (PlayerRumbleDataCurveScriptableObject)this.data;

        time += deltaTime;
        // Only one-shot mode ends at the duration; the check comes before sampling, so that final
        // update sets no vibration.
        if (rumbleMode == PlayerRumbleMode.Oneshot && time >= data.GetDuration())
        {
            Stop();
            return;
        }

        float low;
        float high;
        data.Evaluate(time, out low, out high);

        inputManager.SetVibration(low * intensity, high * intensity);
    }
}
