/*
 * Makes a floor button start a set of swinging axes, found by GUID strings, and play a press
 * sound. Axes already known to the GUID manager are collected in Awake. Axes assigned later arrive
 * through callbacks registered in OnEnable, and the unassigned callback removes them.
 * SetAxesSwinging walks this list; in this class, only OnDisable stops the axes.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(TriggerButton))]
public class PuzzleTempleFloorButtons : MonoBehaviour
{
    /// <summary>
    /// Each entry must parse as a Guid; Guid.Parse throws a FormatException on malformed text.
    /// </summary>
    [SerializeField]
    private string[] swingAxeGUIDs = null;

    [SerializeField]
    private string sound = "event:/Objects/Temple/Objects_Floor_Button";

    private TriggerButton triggerButton = null;

    /// <summary>
    /// GUID components currently assigned to one of the axe GUIDs. Entries whose objects were
    /// destroyed are skipped by SetAxesSwinging.
    /// </summary>
    private List<GUIDComponent> swingAxeGUIDComponents = new List<GUIDComponent>();

    private void Awake()
    {
        //listen for press
        triggerButton = GetComponent<TriggerButton>();
        if (triggerButton)
        {
            triggerButton.onTriggerButton.AddListener(OnButtonTrigger);
        }

        //get axe guid components
        foreach (string guid in swingAxeGUIDs)
        {
            List<GUIDComponent> components = null;
            UnitySingleton<GUIDComponentManager>.Instance.TryGetGUIDComponents(Guid.Parse(guid), out components);

            if (components != null)
            {
                foreach (GUIDComponent component in components)
                {
                    OnAxeGUIDAssigned(component);
                }
            }
        }
    }

    private void OnEnable()
    {
        if (swingAxeGUIDs != null)
        {
            foreach (string guid in swingAxeGUIDs)
            {
                // Callbacks are added on each enable and removed in OnDisable, so they stay
                // balanced across enable cycles.
                UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(Guid.Parse(guid), OnAxeGUIDAssigned);
                UnitySingleton<GUIDComponentManager>.Instance.AddUnassignedCallback(Guid.Parse(guid), OnAxeGUIDUnassigned);
            }
        }
    }

    private void OnDisable()
    {
        // Unregisters only while the manager still exists, so it is not touched once gone. The
        // axes are stopped either way.
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            if (swingAxeGUIDs != null)
            {
                foreach (string guid in swingAxeGUIDs)
                {
                    UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(Guid.Parse(guid), OnAxeGUIDAssigned);
                    UnitySingleton<GUIDComponentManager>.Instance.RemoveUnassignedCallback(Guid.Parse(guid), OnAxeGUIDUnassigned);
                }
            }
        }

        SetAxesSwinging(false);
    }

    private void OnAxeGUIDAssigned(GUIDComponent guid)
    {
        swingAxeGUIDComponents.Add(guid);

        if (triggerButton)
        {
            // Keeps a newly assigned axe in step with the button: every listed axe is set to the
            // button's current triggered state.
            SetAxesSwinging(triggerButton.IsTriggered());
        }
    }

    private void OnAxeGUIDUnassigned(GUIDComponent guid)
    {
        swingAxeGUIDComponents.Remove(guid);
    }

    private void SetAxesSwinging(bool bSwinging)
    {
        foreach (GUIDComponent guid in swingAxeGUIDComponents)
        {
            // Unity's bool check on the component skips entries whose objects have been destroyed.
            if (guid)
            {
                SwingAxe axe = guid.GetComponent<SwingAxe>();
                if (axe)
                {
                    axe.SetSwinging(bSwinging);
                }
            }
        }
    }

    private void OnButtonTrigger()
    {
        SetAxesSwinging(true);

        //play button press sound
        RuntimeManager.PlayOneShot(sound, transform.position);
    }
}
