using Rewired;
using UnityEngine;

public static class RewiredExtensions
{
    /// <summary>
    /// The axis as a per-frame delta: a relative axis (mouse) is returned as it is; an absolute
    /// axis (stick) is scaled by absoluteToRelMult and the frame time, so both move alike.
    /// </summary>
    public static float GetAxisRelative(this Player player, string actionName, float absoluteToRelMult = 1f)
    {
        float value = player.GetAxis(actionName);
        if (player.GetAxisCoordinateMode(actionName) == AxisCoordinateMode.Absolute)
        {
            value *= absoluteToRelMult * Time.unscaledDeltaTime;
        }
        return value;
    }

    public static float GetAxisRelative(this Player player, int actionId, float absoluteToRelMult = 1f)
    {
        float value = player.GetAxis(actionId);
        if (player.GetAxisCoordinateMode(actionId) == AxisCoordinateMode.Absolute)
        {
            value *= absoluteToRelMult * Time.unscaledDeltaTime;
        }
        return value;
    }
}
