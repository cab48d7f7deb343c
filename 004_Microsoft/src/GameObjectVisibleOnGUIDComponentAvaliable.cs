/*
 * Turns a set of GameObjects on or off depending on whether every listed GUID has a live GUID
 * component. Each valid GUID string is parsed, a component already present is counted, and
 * assigned and unassigned callbacks are registered with the manager. When the count reaches the
 * number of GUIDs, the objects are set to bShowWhenAvaliable. Any single unassignment sets them to
 * the opposite. For example, with two GUIDs and bShowWhenAvaliable set, the objects appear once
 * both exist and disappear when either goes. Nothing is changed until a callback fires, so the
 * scene's starting state holds until then.
 */
using System;
using UnityEngine;

public class GameObjectVisibleOnGUIDComponentAvaliable : MonoBehaviour
{
    [SerializeField]
    private bool bShowWhenAvaliable = false;
    [SerializeField]
    private string[] guids;
    [SerializeField]
    private GameObject[] gameObjects;

    /// <summary>
    /// Count of assignments seen minus unassignments.
    /// </summary>
    private int assignedRefs;

    private void Start()
    {
        if (guids != null)
        {
            GUIDComponentManager guidManager = GUIDComponentManager.Instance;
            for (int i = 0; i < guids.Length; ++i)
            {
                // Strings that fail to parse are skipped and register no callbacks.
                if (Guid.TryParse(guids[i], out Guid guid))
                {
                    // Counts a component that already exists before subscribing, so it is included
                    // in the count.
                    var first = guidManager.GetFirstGUIDComponent(guid);
                    if (first)
                    {
                        OnAssigned(first);
                    }
                    guidManager.AddAssignedCallback(guid, OnAssigned);
                    guidManager.AddUnassignedCallback(guid, OnUnassigned);
                }
            }
        }
    }

    private void OnDestroy()
    {
        // Unregisters only if the manager still exists, so teardown order does not matter.
        if (GUIDComponentManager.InstanceExists)
        {
            var guidManager = GUIDComponentManager.GetRawInstance();
            for (int i = 0; i < guids.Length; ++i)
            {
                if (Guid.TryParse(guids[i], out Guid guid))
                {
                    guidManager.RemoveAssignedCallback(guid, OnAssigned);
                    guidManager.RemoveUnassignedCallback(guid, OnUnassigned);
                }
            }
        }
    }

    private void OnUnassigned(GUIDComponent component)
    {
        assignedRefs--;
        // Hides or shows right away on any single loss, whatever the count is.
        SetRenderersVisible(!bShowWhenAvaliable);
    }

    private void OnAssigned(GUIDComponent component)
    {
        assignedRefs++;
        // The test is for an exact match, so the objects are switched only on the assignment that
        // brings the count up to the number of GUIDs.
        if (assignedRefs == guids.Length)
        {
            SetRenderersVisible(bShowWhenAvaliable);
        }
    }

    private void SetRenderersVisible(bool bShow)
    {
        if (gameObjects != null)
        {
            for (int i = 0; i < gameObjects.Length; ++i)
            {
                if (gameObjects[i])
                {
                    gameObjects[i].SetActive(bShow);
                }
            }
        }
    }
}
