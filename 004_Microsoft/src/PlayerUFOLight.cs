/*
 * Switches a UFO's light renderers and night-only objects between a night material and a default
 * material, so the lights show only when the engine is running and the day/night cycle reports
 * night. Engine and day/night events all lead to CheckLight, which reads both states again instead
 * of relying on the event that fired. NetworkStart must run first because it caches PlayerUFO and
 * subscribes to the events; OnDestroy unsubscribes from the day/night cycle.
 */
using UnityEngine;
using HawkNetworking;

public class PlayerUFOLight : HawkNetworkSubBehaviour
{
    [SerializeField]
    private Material defaultMaterial = null;

    [SerializeField]
    private GameObject[] nightObjects = null;

    [SerializeField]
    private Renderer[] lightRenderers = null;

    [SerializeField]
    private Material lightNightMaterial = null;

    private PlayerUFO playerUFO;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        this.playerUFO = this.GetComponent<PlayerUFO>();

        // The subscriptions below report only later changes, so a running engine gets its lights
        // set now.
        if (this.playerUFO.IsEngineOn())
        {
            this.OnEngineOn(this.playerUFO);
        }

        this.playerUFO.onEngineOn += OnEngineOn;
        this.playerUFO.onEngineOff += OnEngineOff;

        if (DayNightCycle.Instance)
        {
            DayNightCycle.Instance.onDay.AddCallback(this.OnDay);
            DayNightCycle.Instance.onNight.AddCallback(this.OnNight);
        }
    }

    void OnDestroy()
    {
        if (DayNightCycle.Instance)
        {
            DayNightCycle.Instance.onDay.RemoveCallback(this.OnDay);
            DayNightCycle.Instance.onNight.RemoveCallback(this.OnNight);
        }
    }

    private void OnNight()
    {
        this.CheckLight();
    }

    private void OnDay()
    {
        this.CheckLight();
    }

    private void OnEngineOn(PlayerUFO playerUFO)
    {
        this.CheckLight();
    }

    private void OnEngineOff(PlayerUFO playerUFO)
    {
        this.CheckLight();
    }

    private void CheckLight()
    {
        bool bDay = true;

        // With no day/night cycle present it counts as day, so the lights stay off.
        if (DayNightCycle.Instance)
        {
            bDay = DayNightCycle.Instance.IsDayFast();
        }

        if (this.playerUFO.IsEngineOn())
        {
            this.SetLightsOn(!bDay);
        }
        else
        {
            this.SetLightsOn(false);
        }
    }

    private void SetLightsOn(bool bOn)
    {
        // Assigning sharedMaterial swaps the renderer's shared asset rather than creating a
        // per-renderer instance.
        Material material = bOn ? this.lightNightMaterial : this.defaultMaterial;

        if (this.lightRenderers != null)
        {
            for (int i = 0; i < this.lightRenderers.Length; i++)
            {
                if (this.lightRenderers[i])
                {
                    this.lightRenderers[i].sharedMaterial = material;
                }
            }
        }
       
        if (this.nightObjects != null)
        {
            for (int i = 0; i < this.nightObjects.Length; i++)
            {
                if (this.nightObjects[i])
                {
                    this.nightObjects[i].SetActive(bOn);
                }
            }
        }
    }
}
