/*
 * Reports true once a linked Simon Says puzzle is complete. The puzzle is found by a GUID string:
 * Awake takes the first component already registered, and the assigned callback picks it up if it
 * appears later. Until one is found, IsTrue returns false.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleTempleSimpleSimonSaysPredicate : PredicateComponent
{
    [SerializeField]
    private string simonSaysGUID = null;

    private PuzzleTempleSimpleSimonSays simonSays = null;

    private void Awake()
    {
        List<GUIDComponent> components;
        // simonSaysGUID must parse as a Guid; Guid.Parse throws on null or malformed text.
        UnitySingleton<GUIDComponentManager>.Instance.TryGetGUIDComponents(Guid.Parse(simonSaysGUID), out components);
        if (components != null && components.Count > 0)
        {
            OnAssigned(components[0]);
        }
    }

    private void OnEnable()
    {
        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(Guid.Parse(simonSaysGUID), OnAssigned);
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<GUIDComponentManager>.GetRawInstance())
        {
            UnitySingleton<GUIDComponentManager>.GetRawInstance().RemoveAssignedCallback(Guid.Parse(simonSaysGUID), OnAssigned);
        }
    }

    private void OnAssigned(GUIDComponent guidComponent)
    {
        // Stays null if the assigned object has no PuzzleTempleSimpleSimonSays, which keeps IsTrue
        // false.
        simonSays = guidComponent.GetComponent<PuzzleTempleSimpleSimonSays>();
    }

    public override bool IsTrue()
    {
        if (simonSays != null)
        {
            return simonSays.IsCompleted();
        }

        return false;
    }
}
