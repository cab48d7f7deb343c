using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A pressure plate: triggered while at least one body is inside its trigger; onTriggerButton
/// fires when the first one enters.
/// </summary>
public class TriggerButton : MonoBehaviour
{
    public UnityEvent onTriggerButton = new UnityEvent();

    private readonly List<Collider> collidersInside = new List<Collider>();

    private void OnTriggerEnter(Collider other)
    {
        if (!other || collidersInside.Contains(other))
        {
            return;
        }

        collidersInside.RemoveAll(collider => !collider);
        collidersInside.Add(other);
        if (collidersInside.Count == 1)
        {
            onTriggerButton?.Invoke();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        collidersInside.Remove(other);
    }

    public bool IsTriggered()
    {
        collidersInside.RemoveAll(collider => !collider);
        return collidersInside.Count > 0;
    }
}
