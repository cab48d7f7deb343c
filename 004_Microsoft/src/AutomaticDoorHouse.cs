/*
 * House lock that, in Start, adds a predicate to the required AutomaticDoor that refuses every
 * collider while the house is locked.
 */
using UnityEngine;

[RequireComponent(typeof(AutomaticDoor))]
public class AutomaticDoorHouse : BuyableHouseLock
{
    private AutomaticDoor automaticDoor;
    private void Start()
    {
        automaticDoor = GetComponent<AutomaticDoor>();
        automaticDoor.AddIsAllowedFunc(IsAllowedToOpen);
    }
    private bool IsAllowedToOpen(Collider collider)
    {
        return !IsLocked();
    }
}
