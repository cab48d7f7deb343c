/*
 * Seat data set in the inspector: ModPlayerSeat exposes a seat's pose, exit transform and
 * drive-mode flag. ModVehicleSeatAllocation holds a serialized array of such seats.
 */
using System;
using UnityEngine;

namespace ModWobblyLife
{
    [DisallowMultipleComponent]
    public class ModPlayerSeat : MonoBehaviour
    {
        [SerializeField]
        private SeatPose seatPose;

        [SerializeField]
        private Transform seatExitTransform;

        [SerializeField]
        private bool bDriveMode;

        public SeatPose GetModSeatPose()
        {
            return seatPose;
        }

        public Transform GetSeatExitTransform()
        {
            // This can be null if left unset, and no fallback is applied here.
            return seatExitTransform;
        }

        public bool IsDriveMode()
        {
            return bDriveMode;
        }
    }

    [Serializable]
    public class ModVehicleSeatAllocation
    {
        [SerializeField]
        private ModPlayerSeat[] playerSeats;

        public ModPlayerSeat[] GetPlayerSeats()
        {
            // The stored array itself is returned, so any change the caller makes to it changes
            // this allocation.
            return playerSeats;
        }
    }
}
