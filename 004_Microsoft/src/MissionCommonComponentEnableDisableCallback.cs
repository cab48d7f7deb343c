/*
 * Re-raises Unity's enable and disable messages as C# events, skipping them when nobody is
 * subscribed.
 */
using System;
using UnityEngine;

public class MissionCommonComponentEnableDisableCallback : MonoBehaviour
{
    public event Action onEnable;
    public event Action onDisable;
    
    private void OnEnable()
    {
        onEnable?.Invoke();
    }

    private void OnDisable()
    {
        onDisable?.Invoke();
    }
}
