/*
 * Colours a row of floor indicator renderers for an elevator found by GUID. The current floor gets
 * onFloorMaterial, other reachable floors get offFloorMaterial, and floors the elevator cannot
 * reach get lockedFloorMaterial. The elevator is looked up on enable, or later through a
 * GUIDComponentManager callback if it registers afterwards, and from then on its onReachedFloor
 * event repaints the row.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class LiftIndicator : MonoBehaviour
{
    [SerializeField] private MeshRenderer[] floorIndicators;
    [SerializeField] private Material onFloorMaterial;
    [SerializeField] private Material offFloorMaterial;
    [SerializeField] private Material lockedFloorMaterial;

    [SerializeField] private int indicatorFloorNum;

    [SerializeField] private string elevatorGUIDStr;
    private Guid elevatorGUID;
    private Elevator elevator;

    private void Awake()
    {
        Guid.TryParse(elevatorGUIDStr, out elevatorGUID);
    }

    private void OnEnable()
    {
        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            // The immediate lookup covers an elevator that is already registered, and the callback
            // added below covers one that registers later.
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(elevatorGUID);
            if (guidComponent)
            {
                OnElevatorAssigned(guidComponent);
            }
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(elevatorGUID, OnElevatorAssigned);
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(elevatorGUID, OnElevatorAssigned);
        }

        if (elevator)
        {
            // Pairs with the += in OnElevatorAssigned so a disabled indicator stops repainting.
            elevator.onReachedFloor -= OnReachedFloor;
        }
    }

    private void OnElevatorAssigned(GUIDComponent component)
    {
        elevator = component.GetComponent<Elevator>();

        if (elevator)
        {
            elevator.onReachedFloor += OnReachedFloor;
            // Paints once at once, so the indicators are right before the elevator next moves.
            OnReachedFloor(elevator.GetCurrentFloorNum());
        }
    }

    public void UpdateFloorMaterials()
    {
        // Repaints from the elevator's current floor, and does nothing until an elevator has been
        // assigned.
        if (elevator)
        {
            OnReachedFloor(elevator.GetCurrentFloorNum());
        }
    }

    private void OnReachedFloor(int floorNum)
    {
        if (!elevator)
        {
            return;
        }

        // Indicator index i stands for floor i. For example, with floorNum 2 and every floor
        // reachable except 3, indicators 0 and 1 get the off material, 2 the on material and 3 the
        // locked material.
        for (int i = 0; i < floorIndicators.Length; ++i)
        {
            MeshRenderer meshRenderer = floorIndicators[i];
            if (meshRenderer)
            {
                if (elevator.CanReachFloor(i))
                {
                    meshRenderer.sharedMaterial = (i == floorNum) ? onFloorMaterial : offFloorMaterial;
                }
                else
                {
                    meshRenderer.sharedMaterial = lockedFloorMaterial;
                }
            }
        }
    }
}
