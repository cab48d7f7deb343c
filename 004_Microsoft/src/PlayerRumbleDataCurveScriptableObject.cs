/*
 * Rumble data that drives the left and right motors from two curve assets and creates
 * PlayerRumbleInstanceCurve objects to play them. Its duration is the later end time of the two
 * curves, worked out once and cached.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "PlayerRumbleDataCurveScriptableObject", menuName = "ScriptableObjects/Data/Rumble/PlayerRumbleDataCurveScriptableObject", order = 1)]
public class PlayerRumbleDataCurveScriptableObject : PlayerRumbleDataScriptableObject
{
    [SerializeField] private CurveScriptableObject leftMotorCurve;
    [SerializeField] private CurveScriptableObject rightMotorCurve;

    private float longestDuration;
    private bool bBaked;

    private void Awake()
    {
        Bake();
    }

    /// <summary>
    /// Takes the time of each curve's last key, so each curve needs at least one key; for example,
    /// a left curve ending at 0.4 and a right curve ending at 0.7 give a duration of 0.7.
    /// </summary>
    private void Bake()
    {
        if (bBaked)
        {
            return;
        }
        bBaked = true;

        AnimationCurve curveLeft = leftMotorCurve.GetAnimationCurve();
        float curveLeftLength = curveLeft.keys[curveLeft.length - 1].time;

        AnimationCurve curveRight = rightMotorCurve.GetAnimationCurve();
        float curveRightLength = curveRight.keys[curveRight.length - 1].time;

        longestDuration = Mathf.Max(curveLeftLength, curveRightLength);
    }

    public override PlayerRumbleInstance CreateInstance(PlayerRumbleMode rumbleMode, PlayerController playerController)
    {
        return new PlayerRumbleInstanceCurve(rumbleMode, this, playerController);
    }

    public void Evaluate(float time, out float leftMotor, out float rightMotor)
    {
        leftMotor = leftMotorCurve.Evaluate(time);
        rightMotor = rightMotorCurve.Evaluate(time);
    }

    public float GetDuration()
    {
        // Baking here as well covers the case where Awake has not run yet, and the flag keeps it
        // to a single pass.
        Bake();
        return longestDuration;
    }
}
