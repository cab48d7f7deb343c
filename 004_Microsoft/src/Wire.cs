/*
 * Keeps a wire's bent shape when its world object is replaced, and reports whether a transform is
 * one of its connectable ends.
 */
using UnityEngine;

public class Wire : DynamicObject
{
    [SerializeField]
    private Transform[] connectEnds;

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if(worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }
    }

    private void OnReplacement(HawkNetworking.HawkNetworkObject replacementObject)
    {
        Wire replacementWire = replacementObject.GetNetworkBehaviour() as Wire;
        if(replacementWire)
        {
            // Pairs old and new child transforms by index. Both hierarchies must list their
            // transforms in the same order, and the replacement needs at least as many.
            Transform[] oTransforms = transform.GetComponentsInChildren<Transform>();
            Transform[] nTransforms = replacementWire.GetComponentsInChildren<Transform>();
            for(int i = 0; i < oTransforms.Length; i++)
            {
                nTransforms[i].localPosition = oTransforms[i].localPosition;
                nTransforms[i].localRotation = oTransforms[i].localRotation;
            }
        }
    }

    public bool IsWireConnectionEnd(Transform transform)
    {
        if(connectEnds == null)
        {
            return false;
        }

        // Matches by reference against the serialized ends; a null array returns false.
        return System.Array.IndexOf(connectEnds, transform) != -1;
    }
}
