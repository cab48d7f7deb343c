/*
 * Shows or hides every IShowGUID component found under the GUID components registered for a set of
 * inspector GUIDs. Awake parses each string, picks up components the GUID component manager
 * already holds, and subscribes to assignment and unassignment so the tracked list follows later
 * changes. Visibility is reference counted by handles: it stays on while at least one handle is
 * held. The new state is pushed to tracked components only when it flips. Newly assigned
 * components receive the current state as soon as they are found.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/*
 * This component sets things visible or not based on the guids set in the inspector
 */

public class MissionShowGUID : MonoBehaviour
{
    #region Variables
    [SerializeField]
    private string[] guidStrs;

    /// <summary>
    /// One entry per string in guidStrs, and the set of GUIDs that OnDestroy unsubscribes from.
    /// </summary>
    private Guid[] guids;

    private List<IShowGUID> components = new List<IShowGUID>();

    /// <summary>
    /// Handles currently asking for visibility; the object counts as visible while this set is
    /// non-empty.
    /// </summary>
    private HashSet<object> visibleHandles = new HashSet<object>();

    private bool bVisible;
    #endregion

    #region Unity Functions
    void Awake()
    {
        if(guidStrs != null)
        {
            guids = new Guid[guidStrs.Length];

            for (int i = 0; i < guidStrs.Length; i++)
            {
                if (Guid.TryParse(guidStrs[i], out guids[i]))
                {
                    // Components the manager already holds are handled here, before subscribing
                    // for assignments.
                    var guidComps = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(guids[i]);
                    
                    if(guidComps != null)
                    {
                        foreach(GUIDComponent guidComponent in guidComps)
                            OnAssigned(guidComponent);
                    }

                    UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(guids[i], OnAssigned);
                    UnitySingleton<GUIDComponentManager>.Instance.AddUnassignedCallback(guids[i], OnUnassigned);
                }
                else
                    Debug.LogError("Unrecognized guid format " + gameObject.name);
            }
        }
    }

    void OnDestroy()
    {
        if(guids != null && UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            for(int i = 0; i < guids.Length; i++)
            {
                UnitySingleton<GUIDComponentManager>.GetRawInstance().RemoveAssignedCallback(guids[i], OnAssigned);
                UnitySingleton<GUIDComponentManager>.GetRawInstance().RemoveUnassignedCallback(guids[i], OnUnassigned);
            }
        }
    }

    #endregion

    #region Functions
    private void OnAssigned(GUIDComponent component)
    {
        // Cache is static and shared by every instance, so it is cleared before each fill and only
        // read within this call.
        Cache.Clear();
        component.GetComponentsInChildren(Cache);
        
        for(int i = 0; i < Cache.Count; i++)
        {
            Cache[i].SetVisible(bVisible);
            components.Add(Cache[i]);
        }
    }

    private void OnUnassigned(GUIDComponent component)
    {
        Cache.Clear();
        component.GetComponentsInChildren(Cache);

        for (int i = 0; i < Cache.Count; i++)
            components.Remove(Cache[i]);
    }

    public void SetVisible(object handle, bool bVisible)
    {
        if (bVisible)
        {
            // Adding a handle that is already held changes nothing, and if the object is already
            // visible the new handle only raises the count.
            if (!visibleHandles.Add(handle))
                return;

            if (this.bVisible == bVisible)
                return;
        }
        else
        {
            // Releasing an unknown handle is ignored, and hiding waits for the last handle. With
            // handles A and B held, releasing A keeps the object visible and releasing B hides it.
            if (!visibleHandles.Remove(handle))
                return;

            if (visibleHandles.Count > 0)
                return;
        }

        this.bVisible = bVisible;

        for (int i = 0; i < components.Count; i++)
        {
            // Skips entries whose Unity objects have been destroyed but are still in the list.
            if (components[i] != null)
                components[i].SetVisible(bVisible);
        }
    }

    private static List<IShowGUID> Cache = new List<IShowGUID>();

    /// <summary>
    /// Returns the internal array itself, or null when no strings were set.
    /// </summary>
    public Guid[] GetGuids()
    {
        return guids;
    }
    #endregion
}
