/*
 * Holds a resolution scale that starts at 1 and a CPU-bound flag that starts true, both read
 * through getters, with delegates for listeners to their changes.
 */
using UnityEngine;

[UnitySingleton(UnitySingletonAttribute.Type.Global, false)]
public class DynamicResolutionManager : UnitySingleton<DynamicResolutionManager>
{
    const float Min = 0.5f;

    public delegate void OnCPUBound(bool bCPUBound);
    public OnCPUBound onCPUBoundChanged;
    public delegate void OnResolutionScaleChanged(float resoScale);
    public OnResolutionScaleChanged onResolutionScaleChanged;

    float resoScale = 1.0f;
    bool bCPUBound = true;

    int prevCount = 0;

    public bool IsCPUBound() => bCPUBound;

    public float GetCurrentResolutionScale() => resoScale;
}
