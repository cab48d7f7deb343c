/*
 * Switches a lamp between its day and night look by following DayNightCycle: night swaps in
 * lightMaterial and activates the light's GameObject, and day reverses both. OnEnable applies the
 * current state and subscribes to the cycle, and OnDisable unsubscribes. After each switch the
 * assigned FenceBatcher, reachable through the IFenceBatchable members, is asked to Recombine.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class LampPost : MonoBehaviour, IFenceBatchable
{
    [SerializeField] private Material defaultMaterial;
    [SerializeField] private Material lightMaterial;
    [SerializeField] private MeshRenderer lightRenderer;
    [SerializeField] private Light light;

    [SerializeField] private FenceBatcher fenceBatcher;

    private DayNightCycle dayNightCycle;
    /// <summary>
    /// Delegates are created once in the constructor so the same instances given to AddCallback can
    /// be passed to RemoveCallback in OnDisable.
    /// </summary>
    private Action onDayAction;
    private Action onNightAction;

    [SerializeField] private bool bIsFenceBatchable = true;

    public LampPost()
    {
        onDayAction = OnDay;
        onNightAction = OnNight;
    }

    private void OnEnable()
    {
        // Without a cycle the lamp keeps its current look and registers no callbacks.
        dayNightCycle = DayNightCycle.Instance;
        if (dayNightCycle)
        {
            // Applies the current state right away, so the lamp is correct before the next day or
            // night event fires.
            if (dayNightCycle.IsDayFast())
            {
                OnDay();
            }
            else
            {
                OnNight();
            }

            dayNightCycle.onDay.AddCallback(onDayAction);
            dayNightCycle.onNight.AddCallback(onNightAction);
        }
    }

    private void OnDisable()
    {
        if (dayNightCycle)
        {
            dayNightCycle.onDay.RemoveCallback(onDayAction);
            dayNightCycle.onNight.RemoveCallback(onNightAction);
        }
    }

    private void OnDay()
    {
        OnDay_Internal();

        if (fenceBatcher != null)
        {
            // Recombine runs after every switch so the batcher rebuilds with the changed material.
            fenceBatcher.Recombine();
        }
    }

    private void OnNight()
    {
        OnNight_Internal();

        if (fenceBatcher != null)
        {
            fenceBatcher.Recombine();
        }
    }

    private void OnNight_Internal()
    {
        if (lightRenderer != null)
        {
            // sharedMaterial swaps the asset reference without making a per-renderer copy.
            lightRenderer.sharedMaterial = lightMaterial;
        }

        if (light != null)
        {
            light.gameObject.SetActive(true);
        }
    }

    private void OnDay_Internal()
    {
        if (lightRenderer != null)
        {
            lightRenderer.sharedMaterial = defaultMaterial;
        }

        if (light != null)
        {
            light.gameObject.SetActive(false);
        }
    }

    public FenceBatcher GetFenceBatcher()
    {
        return fenceBatcher;
    }

    public void SetFenceBatcher(FenceBatcher fenceBatcher)
    {
        this.fenceBatcher = fenceBatcher;
    }

    public bool IsFenceBatchable()
    {
        // Serialized flag that defaults to true.
        return bIsFenceBatchable;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
