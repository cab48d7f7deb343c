/*
 * Networked component with no behavior of its own; its overrides call only the base class, and
 * OnEnable and OnDisable are virtual hooks.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class StaticObject : HawkNetworkBehaviour
{
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
    }

    protected virtual void OnEnable()
    {
    }

    protected virtual void OnDisable()
    {
    }
}
