/*
 * Swings a pair of door rigidbodies between their starting rotations and an opening angle about Y,
 * the left turning by +doorOpenAngle and the right by -doorOpenAngle. Awake records the start
 * rotations, and SetDoorsOpen starts a swing. The owner must then call FixedUpdate every physics
 * tick to advance it.
 */
using UnityEngine;

[System.Serializable]
public class BurgerOmaticDoor
{
    private const float DoorOpenSpeed = 1f;

    [SerializeField]
    private float doorOpenAngle = 110f;
    [SerializeField]
    private Rigidbody leftDoor;
    [SerializeField]
    private Rigidbody rightDoor;

    private bool bIsOpen;
    private bool bIsMoving;
    private float progress;
    
    private Quaternion leftStart;
    private Quaternion rightStart;
    
    public void Awake()
    {
        if (leftDoor)
        {
            leftStart = leftDoor.rotation;
        }

        if (rightDoor)
        {
            rightStart = rightDoor.rotation;
        }
    }
    
    public void FixedUpdate()
    {
        if (!bIsMoving)
        {
            return;
        }

        if (progress >= 1f)
        {
            bIsMoving = false;
            return;
        }

        if (bIsOpen)
        {
            if (leftDoor)
            {
                leftDoor.MoveRotation(Quaternion.Slerp(leftStart, leftStart * Quaternion.Euler(0f, doorOpenAngle, 0f),
                    progress));
            }

            if (rightDoor)
            {
                rightDoor.MoveRotation(Quaternion.Slerp(rightStart, rightStart * Quaternion.Euler(0f, -doorOpenAngle, 0f),
                    progress));
            }
        }
        else
        {
            if (leftDoor)
            {
                leftDoor.MoveRotation(Quaternion.Slerp(leftStart * Quaternion.Euler(0f, doorOpenAngle, 0f), leftStart,
                    progress));
            }

            if (rightDoor)
            {
                rightDoor.MoveRotation(Quaternion.Slerp(rightStart * Quaternion.Euler(0f, -doorOpenAngle, 0f), rightStart,
                    progress));
            }
        }

        // progress rises by fixedDeltaTime each tick, so a swing lasts about one second; with a
        // 0.02 s step it takes 50 ticks.
        progress += Time.fixedDeltaTime * DoorOpenSpeed;
    }
    
    public void SetDoorsOpen(bool bIsOpen)
    {
        // A request for the state already targeted, or any request during a swing, is dropped, so
        // a swing can't be reversed halfway.
        if (this.bIsOpen == bIsOpen || bIsMoving)
        {
            return;
        }
        
        // bIsOpen flips when the swing starts, so IsOpen reports the target state; callers also
        // check IsMoving.
        this.bIsOpen = bIsOpen;
        this.bIsMoving = true;
        this.progress = 0f;
    }
    
    public bool IsMoving()
    {
        return bIsMoving;
    }
    
    public bool IsOpen()
    {
        return bIsOpen;
    }
}
