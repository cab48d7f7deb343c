/*
 * Holds a prop's locked state. Lock and Unlock act only on a real change: they flip the flag, fire
 * the public callback and then call the virtual hook that subclasses override.
 */
using System;

using UnityEngine;

[DisallowMultipleComponent]
public class BuyableHouseLock : BuyableHouseProp
{
    public Action onLocked;

    public Action onUnlocked;

    private bool bLocked = false;

    public void Lock()
    {
        if (bLocked)
        {
            return;
        }
        bLocked = true;
        onLocked?.Invoke();
        OnLock();
    }

    public void Unlock()
    {
        if (!bLocked)
        {
            return;
        }
        bLocked = false;
        onUnlocked?.Invoke();
        OnUnlock();
    }

    protected virtual void OnLock()
    {

    }

    protected virtual void OnUnlock()
    {

    }

    public bool IsLocked()
    {
        return bLocked;
    }
}
