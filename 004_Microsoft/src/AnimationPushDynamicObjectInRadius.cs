/*
 * Pushes dynamic objects near a named point. AnimationForcePush looks up a serialized entry by key
 * and gives every rigidbody inside that entry's sphere an instant velocity change along its
 * direction transform.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimationPushDynamicObjectInRadius : MonoBehaviour
{
    [SerializeField]
    private AnimationPushDynamicObjectInRadiusData[] keys;

    private Dictionary<string, AnimationPushDynamicObjectInRadiusData> dataDic;

    private void Bake()
    {
        if (dataDic is not null)
            return;
        
        dataDic = new Dictionary<string, AnimationPushDynamicObjectInRadiusData>(keys.Length);
        foreach (AnimationPushDynamicObjectInRadiusData key in keys)
        {
            // The indexer is used rather than Add, so a repeated key does not throw; the later
            // entry replaces the earlier one.
            dataDic[key.key] = key;
        }
    }
    
    public void AnimationForcePush(string key)
    {
        Bake();

        if (dataDic.TryGetValue(key, out AnimationPushDynamicObjectInRadiusData data))
        {
            if (data.transform && data.forceDirection)
            {
                int mask = LayerMask.GetMask("DynamicObject");
                Collider[] totalCols = Physics.OverlapSphere(data.transform.position, data.radius, mask, QueryTriggerInteraction.Ignore);
                // A rigidbody with several colliders in range is stored only once here, so it is
                // pushed only once.
                HashSet<Rigidbody> totalRBs = new();
                foreach (Collider c in totalCols)
                {
                    if(c.attachedRigidbody)
                        totalRBs.Add(c.attachedRigidbody);
                }

                foreach (Rigidbody rb in totalRBs)
                {
                    // VelocityChange ignores mass: a force of 5 adds 5 units per second along the
                    // direction's forward to a light body and a heavy one alike.
                    rb.AddForce(data.force * data.forceDirection.forward, ForceMode.VelocityChange);
                }
            }
        }
    }

    void OnDrawGizmos()
    {
        Gizmos.color = Color.cyan;
        foreach (AnimationPushDynamicObjectInRadiusData data in keys)
        {
            if (data.transform)
            {
                Gizmos.DrawWireSphere(data.transform.position, data.radius);   
            }
        }
    }
}
