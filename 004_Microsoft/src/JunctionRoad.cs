/*
 * Holds one road of a junction: its start nodes and the traffic lights that guard them. Junction
 * drives it through ShowLight, EnableRoads and DisableRoads. Start also ties the road to its
 * lights' enable and disable events. When a light comes on, the road follows that light's colour.
 * When no light is active, the road is opened. DisableRoads closes the road only while at least
 * one light is active, so a road whose lights are all inactive stays open.
 */
using System;
using UnityEngine;

[Serializable]
public class JunctionRoad
{
    /// <summary>
    /// Entry nodes of the road; opening or closing acts on their next nodes.
    /// </summary>
    [SerializeField] public RoadJunctionNodeStart[] startNodes;
    [SerializeField] public TrafficLight[] trafficLights;

    public void Start()
    {
        if (this.trafficLights != null)
        {
            foreach (var trafficLight in this.trafficLights)
            {
                if (trafficLight)
                {
                    trafficLight.onEnable.AddCallback(TrafficLightCheckEnabled);
                    trafficLight.onDisable.AddCallback(TrafficLightCheckDisabled);
                }
            }
        }
    }

    void TrafficLightCheckEnabled()
    {
        // Only green opens the road; red and yellow both close it.
        if (GetTrafficLightState() != TrafficLight.TrafficLightState.Green)
        {
            DisableRoads();
        }
        else
        {
            EnableRoads();
        }
    }

    void TrafficLightCheckDisabled()
    {
        // The road opens only when every light is null or inactive, so one remaining active light
        // keeps it as it is.
        if (!HasTrafficLights())
        {
            EnableRoads();
        }
    }

    public void EnableRoads()
    {
        foreach (var startNode in this.startNodes)
        {
            if (startNode)
            {
                startNode.EnableNextNodes();
            }
        }
    }

    public void DisableRoads()
    {
        // Without an active light the road is left open, so the junction cannot block a road with
        // no visible signal.
        if (HasTrafficLights())
        {
            foreach (var startNode in this.startNodes)
            {
                if (startNode)
                {
                    startNode.DisableNextNodes();
                }
            }
        }
    }

    public void ShowLight(TrafficLight.TrafficLightState trafficLightState)
    {
        // Sets every non-null light to the same state.
        for (int i = 0; i < this.trafficLights.Length; i++)
        {
            TrafficLight trafficLight = this.trafficLights[i];
            if (trafficLight)
            {
                trafficLight.ShowLights(trafficLightState);
            }
        }
    }

    public bool HasTrafficLights()
    {
        for (int i = 0; i < this.trafficLights.Length; i++)
        {
            TrafficLight trafficLight = this.trafficLights[i];
            // Counts only lights whose GameObject is active in the hierarchy, not lights that
            // merely exist.
            if (trafficLight && trafficLight.gameObject.activeInHierarchy)
            {
                return true;
            }
        }

        return false;
    }

    public TrafficLight.TrafficLightState GetTrafficLightState()
    {
        if (this.trafficLights != null && this.trafficLights.Length > 0)
        {
            // The first light stands for the whole group.
            if (this.trafficLights[0])
            {
                return this.trafficLights[0].GetCurrentLightState();
            }
        }

        // With no lights, or a null first light, the road reads as green, so
        // TrafficLightCheckEnabled would open it.
        return TrafficLight.TrafficLightState.Green;
    }
}
