/*
 * Gives access to the network behaviour and network object of the DynamicObject that is required
 * on the same GameObject, cached in Awake.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class GarbageBag : MonoBehaviour
{
    private DynamicObject dynamicObject;

    private void Awake()
    {
        dynamicObject = GetComponent<DynamicObject>();
    }

    public HawkNetworkBehaviour GetNetworkBehaviour()
    {
        return dynamicObject;
    }

    public HawkNetworkObject GetNetworkObject()
    {
        // Depends on Awake having cached the component first.
        return dynamicObject.networkObject;
    }
}
