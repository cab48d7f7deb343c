/*
 * Tracks which gravity areas a rigidbody is inside and which one currently drives it.
 * BaseGravityArea calls EnterGravityArea and ExitGravityArea; the highest-priority area becomes
 * current and lists this body through AddToGravityPhysics, while the others wait in gravityAreas.
 * When the current area is left, the highest-priority waiting area is promoted and
 * onCurrentGravityAreaChanged fires.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

[DisallowMultipleComponent]
public class GravityRigidbody : MonoBehaviour
{
	/// <summary>
	/// Count of area entries not yet exited, the current one included; 0 means no area.
	/// </summary>
	private ushort gravityAreaRef = 0;

	private Rigidbody rigidbody;

	private BaseGravityArea currentGravityArea;
	private List<BaseGravityArea> gravityAreas; // Don't create a list until we need it, since this is improbable in most cases

	public event System.Action<GravityRigidbody, BaseGravityArea> onCurrentGravityAreaChanged;


    private void OnDestroy()
    {
        if (gravityAreaRef > 0)
        {
			currentGravityArea.RemoveFromGravityPhysics(this);
        }
	}

	public void EnterGravityArea(BaseGravityArea gravityArea)
	{
        if (gravityAreaRef > 0)
        {
            int gravityAreaPriority = gravityArea.GetPriority();
            int currentPriority = currentGravityArea.GetPriority();
            // Equal priority goes to the newcomer. Example: with A (priority 0) current, entering
            // B (priority 5) moves A to the waiting list, makes B current and raises the count to
            // 2; entering C (priority -1) instead only adds C to the list.
            if (gravityAreaPriority >= currentPriority)
			{
                currentGravityArea.RemoveFromGravityPhysics(this);
                AddGravityAreaToList(currentGravityArea);

				this.currentGravityArea = gravityArea;
                OnCurrentGravityChanged(currentGravityArea);
            }
            else
            {
                AddGravityAreaToList(gravityArea);
            }
        }
        else
        {
			this.currentGravityArea = gravityArea;
            OnCurrentGravityChanged(currentGravityArea);
		}
		
		gravityAreaRef++;
	}

	/// <param name="bIsGravityAreaClearing">If the gravity areas are clearing, there's no point removing the gravity area from the gravity physics, because the list is clearing anyway.</param>
	public void ExitGravityArea(BaseGravityArea gravityArea, bool bIsGravityAreaClearing = false)
	{
		if (gravityAreaRef == 0)
		{
			// Gravity area hasn't been entered yet
			return;
		}

		gravityAreaRef--;
		// Leaving the current area promotes the best waiting one; leaving a waiting area only
		// removes it from the list.
		if (gravityArea == currentGravityArea)
		{
            if (!bIsGravityAreaClearing)
            {
				currentGravityArea.RemoveFromGravityPhysics(this);
			}

			// The list is set to null whenever it empties, so non-null means PopNextGravityArea
			// returns an area. In the example, leaving B drops the count to 1 and makes A current
			// again.
			if (gravityAreas != null)
			{
				// Switch to the next gravity area
				currentGravityArea = PopNextGravityArea();
				OnCurrentGravityChanged(currentGravityArea);
			}
			else
			{
				// No change event is raised when the body ends up in no area.
				currentGravityArea = null;
			}
		}
        else if (gravityAreas != null)
        {
            int index = gravityAreas.IndexOf(gravityArea);
            if (index >= 0)
			{
				gravityAreas.RemoveAtSwapBack(index);

				// Release list if there aren't any elements in the list
				if (gravityAreas.Count == 0)
				{
					gravityAreas = null;
				}
			}
        }
    }

	private void AddGravityAreaToList(BaseGravityArea gravityArea)
	{
		if (gravityAreas == null)
		{
			gravityAreas = new List<BaseGravityArea> { gravityArea };
			return;
		}

		gravityAreas.Add(gravityArea);
	}

	private void OnCurrentGravityChanged(BaseGravityArea currentGravityArea)
	{
		currentGravityArea.AddToGravityPhysics(this);

		onCurrentGravityAreaChanged?.Invoke(this, currentGravityArea);
	}

	private BaseGravityArea PopNextGravityArea()
	{
		BaseGravityArea nextGravityArea = null;

		int nextGravityAreaPriority = int.MinValue;
		int nextGravityAreaIndex = -1;

        if (gravityAreas != null)
        {
            for (int i = 0; i < gravityAreas.Count; i++)
            {
                int priority = gravityAreas[i].GetPriority();
                // With >=, ties go to the later index, and a priority of int.MinValue can still be
                // chosen.
                if (priority >= nextGravityAreaPriority)
                {
                    nextGravityAreaPriority = priority;
                    nextGravityArea = gravityAreas[i];
					nextGravityAreaIndex = i;
                }
            }
        }

        if (nextGravityAreaIndex >= 0)
        {
			gravityAreas.RemoveAtSwapBack(nextGravityAreaIndex);

			// Release list if there aren't any elements in the list
			if (gravityAreas.Count == 0)
			{
				gravityAreas = null;
			}
		}

		return nextGravityArea;
	}

	public void ApplyVelocity(Vector3 velocity)
	{
		// ForceMode.Acceleration ignores mass, so every body in an area gets the same extra
		// acceleration.
		rigidbody.AddForce(velocity, ForceMode.Acceleration);
	}

	public void SetRigidbody(Rigidbody rigidbody)
	{
		this.rigidbody = rigidbody;
    }

	public Rigidbody GetRigidbody()
    {
        // Falls back to the Rigidbody on this object when none was set or it was destroyed.
        if (!rigidbody)
        {
			this.rigidbody = GetComponent<Rigidbody>();
        }

		return rigidbody;
    }

	public BaseGravityArea GetCurrentGravityArea()
	{
		return currentGravityArea;
	}

    public bool IsInsideOnlyDefaultGravityArea()
    {
		// DefaultGravityArea uses this to act only on bodies in no other area.
		return this.gravityAreaRef == 1;
    }

    public Vector3 GetCurrentGravity()
	{
		if (currentGravityArea)
		{
			return currentGravityArea.GetGravity(rigidbody.position);
        }

		// With no current area, Unity's global gravity is reported.
		return Physics.gravity;
    }
}
