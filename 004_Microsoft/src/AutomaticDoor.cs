/*
 * Base for automatic doors that stores opening predicates, which subclasses consult through
 * IsAllowedToOpen. A collider passes only if every predicate returns true, so an empty list admits
 * all colliders. Removing a delegate drops its first matching entry.
 */
using FMODUnity;
using System.Collections.Generic;
using UnityEngine;

public abstract class AutomaticDoor : MonoBehaviour, IWobblySetBool
{
    List<System.Func<Collider, bool>> isAllowedFunc = new List<System.Func<Collider, bool>>();

    public void AddIsAllowedFunc(System.Func<Collider, bool> func)
    {
        isAllowedFunc.Add(func);
    }
    public void RemoveIsAllowedFunc(System.Func<Collider, bool> func)
    {
        isAllowedFunc.Remove(func);
    }

    protected virtual bool IsAllowedToOpen(Collider collider)
    {
        for (int i = 0; i < isAllowedFunc.Count; i++)
        {
            if (!isAllowedFunc[i](collider))
            {
                return false;
            }
        }
        return true;
    }

    public abstract void Set(bool bValue);
    public abstract void Toggle();
    public abstract bool HasFinished();
}
