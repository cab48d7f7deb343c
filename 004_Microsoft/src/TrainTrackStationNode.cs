/*
 * Track node that marks a station. Its enter and exit hooks do nothing here and are for subclasses
 * to override. A grey sphere marks it in the editor.
 */
using UnityEngine;

public class TrainTrackStationNode : TrainTrackNode
{
    public virtual void OnTrainEnteredStation(PlayerTrain playerTrain)
    {
    }

    public virtual void OnTrainExitedStation(PlayerTrain playerTrain)
    {
    }


    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Gizmos.color = Color.gray;
        Gizmos.DrawWireSphere(transform.position, 1.0f);
    }
}
