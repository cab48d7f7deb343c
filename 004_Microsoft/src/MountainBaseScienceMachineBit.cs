/*
 * Stage contract: Arrive receives a container; IsDone gates the machine's next move.
 */
using UnityEngine;
using HawkNetworking;

public abstract class MountainBaseScienceMachineBit : HawkNetworkBehaviour
{
    public abstract void Arrive(MountainBaseScienceLargeContainer container);
    public abstract bool IsDone();
}
