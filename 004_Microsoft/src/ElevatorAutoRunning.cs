/*
 * On the server, sends the elevator on the same object back and forth across its floors without
 * end. It picks the next index in ping-pong order, waits for the elevator's reached-floor event,
 * then pauses for a random time before the next trip.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

public class ElevatorAutoRunning : HawkNetworkSubBehaviour
{
    [SerializeField] private float minTimeTillChangeFloor;
    [SerializeField] private float maxTimeTillChangeFloor;

    private Elevator elevator;
    private bool bAwaitingFloor;
    private int currentFloorIndex;

    private bool bForward = true;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            elevator = GetComponent<Elevator>();
            elevator.onReachedFloor += OnReachedFloor;

            // The start index is random in [0, floor count), since the integer Random.Range leaves
            // out its upper bound.
            currentFloorIndex = Random.Range(0, elevator.GetMaxFloorNum());
            StartCoroutine(ServerUpdate());
        }
    }

    private void OnReachedFloor(int floorNum)
    {
        bAwaitingFloor = false;
    }

    private IEnumerator ServerUpdate()
    {
        while (true)
        {
            // Wait for a frame before picking the next floor
            yield return null;

            // Set before the request so OnReachedFloor, which fires on any arrival, can clear it
            // when the trip ends.
            bAwaitingFloor = true;
            if (bForward)
            {
                currentFloorIndex++;
                // Turning at the top skips the end floor just visited: with 4 floors, index 3
                // steps to 4 and is replaced by 2. At the bottom, -1 becomes 1.
                if (currentFloorIndex >= elevator.GetMaxFloorNum())
                {
                    bForward = false;
                    currentFloorIndex = elevator.GetMaxFloorNum() - 2;
                }
            }
            else
            {
                currentFloorIndex--;
                if (currentFloorIndex < 0)
                {
                    currentFloorIndex = 1;
                    bForward = true;
                }
            }

            elevator.GoToFloor(currentFloorIndex);

            // Wait for the floor to be reached
            while (bAwaitingFloor)
            {
                yield return null;
            }

            // The pause after each arrival is drawn between the two serialized bounds and measured
            // in game time.
            var timeTillChangeFloor = Random.Range(minTimeTillChangeFloor, maxTimeTillChangeFloor);
            var time = Time.time;
            while (Time.time - time <= timeTillChangeFloor)
            {
                yield return null;
            }
        }
    }
}
