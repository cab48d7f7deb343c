/*
 * Opens or closes the automatic double doors on one side of a train; each side has its own array.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerTrainUnderground : MonoBehaviour
{
    [SerializeField] private AutomaticDoubleDoor[] leftDoors;
    [SerializeField] private AutomaticDoubleDoor[] rightDoors;

    public void SetLeftDoorsOpen(bool bOpen)
    {
        for (int i = 0; i < leftDoors.Length; ++i)
        {
            AutomaticDoubleDoor door = leftDoors[i];
            // Empty slots in the door arrays are skipped rather than stopping the loop.
            if (door == null) continue;

            if (bOpen) door.OpenDoors();
            else door.CloseDoors();
        }
    }

    public void SetRightDoorsOpen(bool bOpen)
    {
        for (int i = 0; i < rightDoors.Length; ++i)
        {
            AutomaticDoubleDoor door = rightDoors[i];
            if (door == null) continue;

            if (bOpen) door.OpenDoors();
            else door.CloseDoors();
        }
    }
}
