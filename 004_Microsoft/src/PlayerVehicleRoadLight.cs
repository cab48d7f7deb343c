/*
 * Sets road vehicle light materials from the engine state, the time of day and tunnels. It counts
 * as night when the day/night cycle reports night or the vehicle is inside a tunnel, and night
 * with the engine on shows headlights and night objects. Engine, day/night and tunnel callbacks
 * all lead back to UpdateLights or the engine handlers. Callers can hold the lights off with
 * DisableLights and any handle object; while a handle is held, requests to turn lights on are
 * dropped and the renderers stay disabled, and releasing the last handle re-evaluates the lights.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class PlayerVehicleRoadLight : HawkNetworkSubBehaviour
{
    [Header("Default")]
    [SerializeField]
    protected Material defaultMaterial;

    [Header("Lights")]
    [SerializeField]
    private MeshRenderer[] brakeLightRenderers;

    [SerializeField]
    private MeshRenderer[] headLightRenderers;

    [SerializeField]
    private MeshRenderer[] reverseLightRenderers;

    [SerializeField]
    private Material brakeLightMaterial;

    [SerializeField]
    private Material brakeLightDimMaterial;

    [SerializeField]
    private Material headLightsMaterial;

    [SerializeField]
    private Material reverseLightsMaterial;

    [SerializeField]
    private GameObject[] nightObjects;

    protected PlayerVehicleRoad playerVehicleRoad;

    protected DayNightCycle dayNightCycle;

    protected TunnelComponent tunnelComponent;

    /// <summary>
    /// Handles currently holding the lights off. The same object can be added twice and then needs
    /// two EnableLights calls.
    /// </summary>
    private List<object> turnOffHandles = new List<object>();

    /// <summary>
    /// Last brake mode set through SetBrakeLights_Internal. OnDay and OnNight leave a Full brake
    /// light alone, so an active brake light is not replaced.
    /// </summary>
    protected RoadVehicleBrakeLight currentBrakeLightMode;

    /// <summary>
    /// Cached so the delegate registered here is the same one removed in OnDestroy.
    /// </summary>
    private System.Action onUpdateLights;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        onUpdateLights = UpdateLights;
        playerVehicleRoad = GetComponent<PlayerVehicleRoad>();
        tunnelComponent = GetComponentInChildren<TunnelComponent>();
        if (playerVehicleRoad)
        {
            // The current engine state is applied before subscribing, so the lights start out
            // matching it.
            OnEngineStateChanged(playerVehicleRoad.IsEngineOn());
            playerVehicleRoad.onEngineStateChanged.AddCallback(OnEngineStateChanged);
        }
        // The day/night cycle and the tunnel are optional; without either, UpdateLights always
        // takes the day path.
        if (DayNightCycle.InstanceExists)
        {
            dayNightCycle = DayNightCycle.Instance;
        }
        if (tunnelComponent)
        {
            tunnelComponent.onEnterTunnel.AddCallback(onUpdateLights);
            tunnelComponent.onExitTunnel.AddCallback(onUpdateLights);
        }
        if (dayNightCycle)
        {
            dayNightCycle.onDay.AddCallback(onUpdateLights);
            dayNightCycle.onNight.AddCallback(onUpdateLights);
        }
        UpdateLights();
    }

    public void UpdateLights()
    {
        bool bNight = false;
        if (dayNightCycle)
        {
            bNight |= !dayNightCycle.IsDayFast();
        }
        if (tunnelComponent)
        {
            bNight |= tunnelComponent.IsInTunnel();
        }
        if (bNight)
        {
            OnNight();
        }
        else
        {
            OnDay();
        }
    }

    protected virtual void OnNight()
    {
        if (playerVehicleRoad.IsEngineOn())
        {
            SetHeadLights(bOn: true);
            SetNightLights(bOn: true);
            // With the engine off, nothing changes at night. A Full brake light is kept; otherwise
            // SetBrakeLights picks Dim, or Off when the cycle reports day, as in a tunnel by day.
            if (currentBrakeLightMode != RoadVehicleBrakeLight.Full)
            {
                SetBrakeLights(bOn: false, bEngineOn: true);
            }
        }
    }

    protected virtual void OnDay()
    {
        SetHeadLights(bOn: false);
        SetNightLights(bOn: false);
        if (currentBrakeLightMode != RoadVehicleBrakeLight.Full)
        {
            SetBrakeLights(bOn: false, playerVehicleRoad.IsEngineOn());
        }
    }

    protected virtual void OnEngineStateChanged(bool bEngineOn)
    {
        if (bEngineOn)
        {
            OnEngineOn();
        }
        else
        {
            OnEngineOff();
        }
    }

    protected virtual void OnEngineOn()
    {
        UpdateLights();
    }

    protected virtual void OnEngineOff()
    {
        SetHeadLights(bOn: false);
        SetNightLights(bOn: false);
        SetBrakeLights(bOn: false, bEngineOn: false);
        SetReverseLights(bOn: false);
    }

    public void EnableLights(object handle)
    {
        // Lights come back only when the last handle is removed. The removal happens first, so the
        // count is already zero and the on-requests in UpdateLights are not blocked.
        if (turnOffHandles.Remove(handle) && turnOffHandles.Count == 0)
        {
            UpdateLights();
            for (int i = 0; i < brakeLightRenderers.Length; i++)
            {
                brakeLightRenderers[i].enabled = true;
            }
            for (int j = 0; j < headLightRenderers.Length; j++)
            {
                headLightRenderers[j].enabled = true;
            }
            for (int k = 0; k < reverseLightRenderers.Length; k++)
            {
                reverseLightRenderers[k].enabled = true;
            }
            OnEnableLights();
        }
    }

    public void DisableLights(object handle)
    {
        // Only the first handle switches everything off and disables the renderers; later handles
        // just join the list.
        if (turnOffHandles.Count == 0)
        {
            SetHeadLights(bOn: false);
            SetNightLights(bOn: false);
            SetBrakeLights(bOn: false, bEngineOn: false);
            for (int i = 0; i < brakeLightRenderers.Length; i++)
            {
                brakeLightRenderers[i].enabled = false;
            }
            for (int j = 0; j < headLightRenderers.Length; j++)
            {
                headLightRenderers[j].enabled = false;
            }
            for (int k = 0; k < reverseLightRenderers.Length; k++)
            {
                reverseLightRenderers[k].enabled = false;
            }
            OnDisableLights();
        }
        turnOffHandles.Add(handle);
    }

    protected virtual void OnEnableLights()
    {
    }

    protected virtual void OnDisableLights()
    {
    }

    protected virtual void OnDestroy()
    {
        if (dayNightCycle)
        {
            dayNightCycle.onDay.RemoveCallback(onUpdateLights);
            dayNightCycle.onNight.RemoveCallback(onUpdateLights);
        }
        if (tunnelComponent)
        {
            tunnelComponent.onEnterTunnel.RemoveCallback(onUpdateLights);
            tunnelComponent.onExitTunnel.RemoveCallback(onUpdateLights);
        }
    }

    public void SetReverseLights(bool bOn)
    {
        if (bOn && turnOffHandles.Count > 0)
        {
            return;
        }
        Material material = (bOn ? reverseLightsMaterial : defaultMaterial);
        if (!material)
        {
            return;
        }
        for (int i = 0; i < reverseLightRenderers.Length; i++)
        {
            MeshRenderer meshRenderer = reverseLightRenderers[i];
            if (meshRenderer)
            {
                meshRenderer.sharedMaterial = material;
            }
        }
    }

    public void SetBrakeLights(bool bOn, bool bEngineOn = true)
    {
        RoadVehicleBrakeLight mode;
        if (bOn)
        {
            mode = RoadVehicleBrakeLight.Full;
        }
        else if (!bEngineOn || (dayNightCycle && dayNightCycle.IsDayFast()))
        {
            mode = RoadVehicleBrakeLight.Off;
        }
        else
        {
            mode = RoadVehicleBrakeLight.Dim;
        }
        SetBrakeLights_Internal(mode);
    }

    private void SetBrakeLights_Internal(RoadVehicleBrakeLight mode)
    {
        // While handles are held, any mode other than the enum's zero value is ignored and
        // currentBrakeLightMode keeps its old value.
        if (mode != 0 && turnOffHandles.Count > 0)
        {
            return;
        }
        // Stored before the material check, so a missing material still updates the recorded mode.
        currentBrakeLightMode = mode;
        Material material = null;
        switch (mode)
        {
            case RoadVehicleBrakeLight.Off:
                material = defaultMaterial;
                break;
            case RoadVehicleBrakeLight.Dim:
                material = brakeLightDimMaterial;
                break;
            case RoadVehicleBrakeLight.Full:
                material = brakeLightMaterial;
                break;
        }
        if (!material)
        {
            return;
        }
        for (int i = 0; i < brakeLightRenderers.Length; i++)
        {
            MeshRenderer meshRenderer = brakeLightRenderers[i];
            if (meshRenderer)
            {
                meshRenderer.sharedMaterial = material;
            }
        }
    }

    private void SetHeadLights(bool bOn)
    {
        // Same gate as the reverse and night lights: requests to turn on are dropped while handles
        // are held, but turning off always goes through.
        if (bOn && turnOffHandles.Count > 0)
        {
            return;
        }
        Material material = (bOn ? headLightsMaterial : defaultMaterial);
        if (!material)
        {
            return;
        }
        for (int i = 0; i < headLightRenderers.Length; i++)
        {
            MeshRenderer meshRenderer = headLightRenderers[i];
            if (meshRenderer)
            {
                meshRenderer.sharedMaterial = material;
            }
        }
    }

    private void SetNightLights(bool bOn)
    {
        if (bOn && turnOffHandles.Count > 0)
        {
            return;
        }
        // Night objects are switched by activation rather than by material, so they do not depend
        // on the default material.
        for (int i = 0; i < nightObjects.Length; i++)
        {
            GameObject gameObject = nightObjects[i];
            if (gameObject)
            {
                gameObject.SetActive(bOn);
            }
        }
    }
}
