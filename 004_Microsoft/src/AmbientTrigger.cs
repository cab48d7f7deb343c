/*
 * Holds one area's ambient colour, fog override and directional-light override settings, which
 * other code reads through the getters. Apart from SetAmbientColor, which can change the colour at
 * runtime, every value comes from the inspector. The class's only behaviour of its own is
 * switching the override light off in Awake.
 */
using UnityEngine;
using UnityEngine.Serialization;

public class AmbientTrigger : MonoBehaviour
{
    [SerializeField] private Color ambientColor = Color.white;
    [SerializeField] private bool bUseDayNightCycleLight = true;
    
    [SerializeField] private bool bOverrideFogDistance = false;
    [SerializeField] private float overrideFogDistance = 7000f;
    [SerializeField] private float overrideFogBlend = 2f;

    [SerializeField] private bool bOverrideFogColor;
    [SerializeField] private Color overrideFogColor;
    
    [SerializeField] private Light overrideDirectionalLight;
    [SerializeField] private bool bOverrideDisableDayNightCycleLightForDisabledShadows;
    [SerializeField] private bool bForceDayNightCycleLightOffForDisabledShadows;

    /// <summary>
    /// Awake turns the override light off so it is not lit at scene start. Nothing in this class
    /// turns it back on.
    /// </summary>
    private void Awake()
    {
        if (overrideDirectionalLight)
        {
            overrideDirectionalLight.enabled = false;
        }
    }

    /// <summary>
    /// This is the only runtime setter; the fog and light values stay as serialized.
    /// </summary>
    public void SetAmbientColor(Color ambientColor)
    {
        this.ambientColor = ambientColor;
    }

    public Color GetAmbientColor()
    {
        return ambientColor;
    }
    
    public bool IsUseDayNightCycleLight()
    {
        return bUseDayNightCycleLight;
    }

    public bool IsOverrideFogDistance()
    {
        return bOverrideFogDistance;
    }

    public bool IsOverrideFogColor()
    {
        return bOverrideFogColor;
    }
    
    public Color GetOverrideFogColor()
    {
        return overrideFogColor;
    }
    
    public float GetOverrideFogDistance()
    {
        return overrideFogDistance;
    }
    
    public float GetOverrideFogBlend()
    {
        return overrideFogBlend;
    }

    public bool IsOverrideDisableDayNightCycleLightForDisabledShadows()
    {
        return bOverrideDisableDayNightCycleLightForDisabledShadows;
    }
    
    public bool IsForceDayNightCycleLightOffForDisabledShadows()
    {
        return bForceDayNightCycleLightOffForDisabledShadows;
    }

    public Light GetOverrideDirectionalLight()
    {
        return overrideDirectionalLight;
    }
}
