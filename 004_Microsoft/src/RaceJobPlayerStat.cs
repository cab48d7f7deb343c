using UnityEngine;

/// <summary>
/// One racer's progress: the node to reach next, the lap (starting at 1), the timestep of the
/// last node reached and where the racer started, to be put back there after the race.
/// </summary>
public class RaceJobPlayerStat
{
    public int nextNodeIndex;
    public int lap = 1;
    public ulong timestep;
    public Vector3 playerDefaultPosition;
    public Quaternion playerDefaultRotation;

    public RaceJobPlayerStat(Vector3 playerDefaultPosition, Quaternion playerDefaultRotation)
    {
        this.playerDefaultPosition = playerDefaultPosition;
        this.playerDefaultRotation = playerDefaultRotation;
    }
}
