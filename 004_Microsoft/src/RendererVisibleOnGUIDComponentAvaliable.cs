/*
 * Toggles a set of renderers according to whether GUID components matching the configured GUID
 * strings are registered with the GUIDComponentManager singleton. Start parses each string, counts
 * a component that is already registered, then subscribes assigned and unassigned callbacks for
 * that GUID; OnDestroy removes the same callbacks if the manager still exists. A shared counter
 * tracks assignments, and the renderers switch to bShowWhenAvaliable only when that count equals
 * the number of GUID strings.
 */
using System;
using UnityEngine;

public class RendererVisibleOnGUIDComponentAvaliable : MonoBehaviour
{
    [SerializeField] private bool bShowWhenAvaliable = false;
    [SerializeField] private string[] guids = null;
    [SerializeField] private Renderer[] renderers = null;

    private int assignedRefs = 0;

    private void Start()
    {
        if (guids == null)
        {
            return;
        }
        
        GUIDComponentManager guidComponentManager = UnitySingleton<GUIDComponentManager>.Instance;
        for (int i = 0; i < guids.Length; i++)
        {
            // Strings that fail to parse get no lookup and no callbacks here, and none are removed
            // for them in OnDestroy.
            if (System.Guid.TryParse(guids[i], out Guid guid))
            {
                GUIDComponent guidComp = guidComponentManager.GetFirstGUIDComponent(guid);
                if (guidComp)
                {
                    // Counts a component registered before this Start so it is included in the
                    // total.
                    OnAssigned(guidComp);
                }
                guidComponentManager.AddAssignedCallback(guid, OnAssigned);
                guidComponentManager.AddUnassignedCallback(guid, OnUnassigned);
            }
        }
    }

    private void OnDestroy()
    {
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            GUIDComponentManager guidComponentManager = UnitySingleton<GUIDComponentManager>.GetRawInstance();
            for (int i = 0; i < guids.Length; i++)
            {
                if (System.Guid.TryParse(guids[i], out Guid guid))
                {
                    guidComponentManager.RemoveAssignedCallback(guid, OnAssigned);
                    guidComponentManager.RemoveUnassignedCallback(guid, OnUnassigned);
                }
            }
        }
    }

    private void OnUnassigned(GUIDComponent component)
    {
        assignedRefs--;
        // A single unassignment applies the opposite visibility, however many GUIDs remain
        // assigned.
        SetRenderersVisible(!bShowWhenAvaliable);
    }
    
    private void OnAssigned(GUIDComponent component)
    {
        assignedRefs++;
        // Example: with three GUIDs, the first two OnAssigned calls leave the renderers unchanged
        // and the third brings assignedRefs to 3 and applies bShowWhenAvaliable.
        if (assignedRefs == guids.Length)
        {
            SetRenderersVisible(bShowWhenAvaliable);
        }
    }

    private void SetRenderersVisible(bool bShow)
    {
        if (renderers != null)
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                // Destroyed or unassigned array entries are skipped by Unity's bool conversion.
                if (renderers[i])
                {
                    renderers[i].enabled = bShow;
                }
            }
        }
    }
}
