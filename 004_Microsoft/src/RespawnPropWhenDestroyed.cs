/*
 * Makes a networked prop return to where it first appeared when its network object is destroyed on
 * the server. Awake captures the spawn pose and hooks the WorldDynamicObject replacement event and
 * the network object's destroy callback, and NetworkStart hooks the destroy callback on the
 * started network object. On a server-side destroy the prop is respawned through
 * WorldDynamicObject if it has moved at least 0.1 units and has not been replaced. Each
 * replacement gets a new copy of this component carrying the original pose, so the behaviour
 * follows every replacement.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
public class RespawnPropWhenDestroyed : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Static, so a quit seen by any instance suppresses respawns in every instance during
    /// shutdown.
    /// </summary>
    private static bool bApplicationQuit = false;
    
    private Vector3 spawnPosition;
    private Quaternion spawnRotation;
    private bool bHasBeenReplaced = false;

    private HawkNetworkBehaviour networkBehaviour;

    private void Awake()
    {
        spawnPosition = transform.position;
        spawnRotation = transform.rotation;

        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }

        networkBehaviour = GetComponent<HawkNetworkBehaviour>();
        // The network object may not exist yet at Awake; NetworkStart adds the callback once it
        // does.
        if (networkBehaviour.networkObject != null)
        {
            networkBehaviour.networkObject.onDestroy.AddCallback(OnNetworkDestroy);
        }
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (!networkBehaviour)
        {
            networkBehaviour = GetComponent<HawkNetworkBehaviour>();
        }
        
        networkObject.onDestroy.AddCallback(OnNetworkDestroy);
    }

    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        // Only the first replacement is handled; the flag also stops OnNetworkDestroy from
        // respawning an object that has already been replaced.
        if (bHasBeenReplaced)
            return;
        
        bHasBeenReplaced = true;
        RespawnPropWhenDestroyed respawnOnDesotry = replacementObject.GetNetworkBehaviour().gameObject.AddComponent<RespawnPropWhenDestroyed>();
        if (respawnOnDesotry)
        {
            // Copies the first spawn pose rather than the replacement's own position, so later
            // respawns still return to the original point.
            respawnOnDesotry.spawnPosition = spawnPosition;
            respawnOnDesotry.spawnRotation = spawnRotation;
        }
    }

    private void OnApplicationQuit()
    {
        bApplicationQuit = true;
    }

    private void OnNetworkDestroy(HawkNetworkObject networkObject)
    {
        // The callback can arrive after this component is destroyed; Unity's bool conversion
        // catches that.
        if (this)
        {
            if (!bApplicationQuit)
            {
                if (networkObject.IsServer())
                {
                    WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
                    if (worldDynamicObject != null)
                    {
                        // A prop within 0.1 units of its spawn position is left alone, so one that
                        // never moved is not respawned.
                        if (!bHasBeenReplaced && Vector3.Distance(transform.position, spawnPosition) >= 0.1f)
                        {
                            worldDynamicObject.RespawnObject_Internal((x) =>
                            {
                                if (x)
                                {
                                    OnReplacement(x.networkObject);
                                }
                            }, spawnPosition, spawnRotation);
                        }
                    }
                }
            }
        }
    }
}
