/*
 * Represents one seat on a vehicle. It holds the configured pose, exit point, attach type and
 * drive-mode flag, and records which PlayerController currently occupies it. VehicleSeatAllocation
 * uses that occupancy to choose free seats. Mod_Convert adapts a ModPlayerSeat by reusing the
 * PlayerSeat already on it, or by adding one with the mod's settings copied in.
 */
using ModWobblyLife;

using UnityEngine;

[DisallowMultipleComponent]
public class PlayerSeat : MonoBehaviour
{
    [SerializeField]
    [EnumFlag]
    private AttachType attachType = AttachType.AttachHip;

    [SerializeField]
    private SeatPose seatPose;

    [SerializeField]
    private Transform seatExitTransform;

    [Tooltip("Whether the character should go into holding steering wheel pose")]
    [SerializeField]
    private bool bDriveMode;

    private Rigidbody seatRigidbody;

    private PlayerController playerController;

    /// <summary>
    /// Returns null for a missing mod seat. An existing PlayerSeat is returned untouched; only a
    /// newly added one gets the mod's pose, exit transform and drive mode, with the hip attach
    /// type.
    /// </summary>
    public static PlayerSeat Mod_Convert(ModPlayerSeat modPlayerSeat)
    {
        if (modPlayerSeat)
        {
            PlayerSeat playerSeat = modPlayerSeat.GetComponent<PlayerSeat>();
            if (!playerSeat)
            {
                playerSeat = modPlayerSeat.gameObject.AddComponent<PlayerSeat>();

                playerSeat.seatPose = modPlayerSeat.GetModSeatPose();
                playerSeat.seatExitTransform = modPlayerSeat.GetSeatExitTransform();
                playerSeat.bDriveMode = modPlayerSeat.IsDriveMode();
                playerSeat.attachType = AttachType.AttachHip;
            }
            return playerSeat;
        }

        return null;
    }

    public bool IsVehicleSeatOccupied()
    {
        // Unity's bool conversion makes a destroyed controller count as unoccupied.
        return playerController;
    }

    public Transform GetSeatTransform()
    {
        return transform;
    }

    public Transform GetSeatExitTransform()
    {
        // Without an exit transform, players exit at the seat's own position.
        if (!seatExitTransform)
        {
            return GetSeatTransform();
        }
        return seatExitTransform;
    }

    public SeatPose GetSeatPose()
    {
        return seatPose;
    }

    public bool IsDriveMode()
    {
        return bDriveMode;
    }

    public Rigidbody GetSeatRigidbody()
    {
        // Looked up once through GetComponentElseParent and cached. A destroyed cached body
        // triggers a new lookup.
        if (!seatRigidbody)
        {
            seatRigidbody = gameObject.GetComponentElseParent<Rigidbody>();
        }
        return seatRigidbody;
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public AttachType GetAttachType()
    {
        return attachType;
    }

    /// <summary>
    /// Overwrites any current occupier without checking.
    /// </summary>
    public void OccupySeat(PlayerController playerController)
    {
        this.playerController = playerController;
    }

    public void UnoccupySeat()
    {
        playerController = null;
    }

    public PlayerController GetOccupier()
    {
        return playerController;
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.cyan;
        // Offset half a unit up so each unit cube sits on top of its point: cyan for the seat,
        // blue for the exit.
        Gizmos.DrawWireCube(GetSeatTransform().position + Vector3.up * 0.5f, Vector3.one);

        Gizmos.color = Color.blue;
        Gizmos.DrawWireCube(GetSeatExitTransform().position + Vector3.up * 0.5f, Vector3.one);
    }
}
