using UnityEngine;

/// <summary>
/// An object a player's hand grabs without aiming, at the transform it gives.
/// </summary>
public interface IEasyPlayerGrab
{
    Transform GetEasyGrabTransform();
    bool IsEasyGrabEnabled();
}
