/*
 * Holds per-floor elevator data: a door, a target transform and a predicate for whether the floor
 * can be reached. Start on a floor sets up its door as not attached to the elevator. The door's
 * Start caches each side's rigidbody and closed position. For attached doors, that position is
 * converted into the space of the door's parent, so it follows the parent; for other doors, it
 * stays in world space.
 */
using UnityEngine;

[System.Serializable]
class ElevatorFloor
{
    public ElevatorDoor floorDoor;
    public Transform floorTransform;
    public PredicateComponent canReachedPredicate = null;

	public void Start()
	{
		if(floorDoor != null)
		{
			// Passing false keeps this floor door's closed positions in world space.
			floorDoor.Start(false, null);
		}
	}
}

[System.Serializable]
class ElevatorDoor
{
	public Transform leftSideDoor;
	public Transform rightSideDoor;

    [System.NonSerialized]
	public Rigidbody leftSideRigidbody;
    [System.NonSerialized]
	public Rigidbody rightSideRigidbody;

    [System.NonSerialized]
	public Vector3 leftSideDoorClosedPosition;
    [System.NonSerialized]
	public Vector3 rightSideDoorClosedPosition;

    [System.NonSerialized]
    public bool bAttachedToElevator = false;

    public void Start(bool bAttachedToElevator, Rigidbody liftRigidbody)
	{
        this.bAttachedToElevator = bAttachedToElevator;

		if(leftSideDoor)
		{
			leftSideRigidbody = leftSideDoor.GetComponent<Rigidbody>();

			// Reads the rigidbody's position, so each door side that is assigned needs a
			// Rigidbody; an unassigned side keeps its default values.
			leftSideDoorClosedPosition = leftSideRigidbody.position;
            if (bAttachedToElevator)
            {
                // Converts the world position into the parent's local space, so it remains correct
                // wherever the parent is later moved.
                leftSideDoorClosedPosition = leftSideDoor.transform.parent.InverseTransformPoint(leftSideDoorClosedPosition);
            }
        }
        if (rightSideDoor)
        {
            rightSideRigidbody = rightSideDoor.GetComponent<Rigidbody>();

            rightSideDoorClosedPosition = rightSideRigidbody.position;
            if (bAttachedToElevator)
            {
                rightSideDoorClosedPosition = rightSideDoor.transform.parent.InverseTransformPoint(rightSideDoorClosedPosition);
            }
        }
    }
}
