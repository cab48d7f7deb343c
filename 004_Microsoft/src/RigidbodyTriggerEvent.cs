/*
 * Tracks the non-kinematic rigidbodies whose colliders are inside this trigger, counting colliders
 * per body. It raises onTriggerEnter on a body's first collider in and onTriggerExit on its last
 * collider out. A helper component added to each tracked body reports its destruction, which
 * removes the body and raises the exit event.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public class RigidbodyTriggerUnityEvent : UnityEvent<RigidbodyTriggerEvent, Rigidbody> { }

public class RigidbodyTriggerEvent : MonoBehaviour
{
    public RigidbodyTriggerUnityEvent onTriggerEnter;
    public RigidbodyTriggerUnityEvent onTriggerExit;

    private Dictionary<Rigidbody, int> rigidbodyDic = new Dictionary<Rigidbody, int>();
    private List<Rigidbody> rigidbodies = new List<Rigidbody>();

    private void OnTriggerEnter(Collider other)
    {
        Rigidbody otherRigidbody = other.attachedRigidbody;
        // Kinematic bodies are ignored on entry, but exit does not check this, so a tracked body
        // that turns kinematic is still counted out.
        if (otherRigidbody && !otherRigidbody.isKinematic)
        {
            int size;
            if (rigidbodyDic.TryGetValue(otherRigidbody, out size))
            {
                size = ++rigidbodyDic[otherRigidbody];
            }
            else
            {
                // Subscribing only on first entry keeps one destruction handler per tracked body.
                otherRigidbody.gameObject.GetOrAddComponent<RigidbodyTriggerEvent_Rigidbody>().onDestroyed += OnRBDestroyed;
                rigidbodyDic.Add(otherRigidbody, 1);
                rigidbodies.Add(otherRigidbody);
                onTriggerEnter?.Invoke(this, otherRigidbody);
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        Rigidbody otherRigidbody = other.attachedRigidbody;
        int size;
        if (otherRigidbody && rigidbodyDic.TryGetValue(otherRigidbody, out size))
        {
            size = --rigidbodyDic[otherRigidbody];

            if (size <= 0)
            {
                RigidbodyTriggerEvent_Rigidbody component = otherRigidbody.gameObject.GetComponent<RigidbodyTriggerEvent_Rigidbody>();
                if (component) component.onDestroyed -= OnRBDestroyed;

                rigidbodyDic.Remove(otherRigidbody);
                rigidbodies.RemoveSwapBack(otherRigidbody);
                onTriggerExit?.Invoke(this, otherRigidbody);
            }
        }
    }

    /// <summary>
    /// Removes the body whatever its remaining count, then raises the exit event.
    /// </summary>
    private void OnRBDestroyed(Rigidbody rigidbody)
    {
        rigidbodyDic.Remove(rigidbody);
        rigidbodies.RemoveSwapBack(rigidbody);

        onTriggerExit?.Invoke(this, rigidbody);
    }

    /// <summary>
    /// Returns the internal list itself, so callers see later changes.
    /// </summary>
    public List<Rigidbody> GetRigidbodies()
    {
        return rigidbodies;
    }
}
