/*
 * Assigns players to a vehicle's serialized PlayerSeat array. Occupying takes the first free seat
 * in array order, so index 0, the driver's seat, fills first. Unoccupying finds the seat that
 * holds the player.
 */
using System;

using UnityEngine;

[Serializable]
public class VehicleSeatAllocation
{
    [SerializeField]
    private PlayerSeat[] playerSeats;

    public bool OccupySeat(PlayerController playerController, out PlayerSeat vehicleSeat)
    {
        vehicleSeat = null;

        if (playerSeats == null)
        {
            return false;
        }

        // Picks the first unoccupied seat in order; returns false when every seat is taken.
        vehicleSeat = Array.Find(playerSeats, (PlayerSeat x) => !x.IsVehicleSeatOccupied());

        if (vehicleSeat != null)
        {
            vehicleSeat.OccupySeat(playerController);
        }

        return vehicleSeat != null;
    }

    public bool UnoccupySeat(PlayerController playerController, out PlayerSeat vehicleSeat)
    {
        // Matches by occupier; returns false if the player holds no seat.
        vehicleSeat = Array.Find(playerSeats, (PlayerSeat x) => x.GetPlayerController() == playerController);

        if (vehicleSeat != null)
        {
            vehicleSeat.UnoccupySeat();
        }

        return vehicleSeat != null;
    }

    public int GetSeatCount()
    {
        return playerSeats.Length;
    }

    public PlayerSeat GetDriversSeat()
    {
        // Index 0 is treated as the driver's seat, matching OccupySeat filling seats from the
        // start.
        return playerSeats[0];
    }

    public PlayerSeat GetSeat(int index)
    {
        return playerSeats[index];
    }

    public PlayerSeat[] GetSeats()
    {
        return playerSeats;
    }

    public int GetSeatIndex(PlayerSeat playerSeat)
    {
        // Returns -1 when the seat is not in the array.
        return Array.FindIndex(playerSeats, (PlayerSeat x) => x == playerSeat);
    }

    public void SetSeats(PlayerSeat[] playerSeats)
    {
        this.playerSeats = playerSeats;
    }
}
