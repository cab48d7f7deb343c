/*
 * Station node for underground trains. When a train enters, it opens the doors on one side of
 * every PlayerTrainUnderground found on the train or its children. When the train exits, it closes
 * those doors again. The bLeftSide field chooses which side. PlayerTrainAi calls these hooks when
 * the train stops at and leaves the station.
 */
using UnityEngine;

public class TrainTrackStationUndergroundNode : TrainTrackStationNode
{
    [SerializeField] private bool bLeftSide;

    public override void OnTrainEnteredStation(PlayerTrain playerTrain)
    {
        base.OnTrainEnteredStation(playerTrain);
        PlayerTrainUnderground[] underground = playerTrain.GetComponentsInChildren<PlayerTrainUnderground>();
        foreach (PlayerTrainUnderground u in underground)
        {
            if (bLeftSide)
            {
                u.SetLeftDoorsOpen(true);
            }
            else
            {
                u.SetRightDoorsOpen(true);
            }
        }
    }

    public override void OnTrainExitedStation(PlayerTrain playerTrain)
    {
        base.OnTrainExitedStation(playerTrain);
        PlayerTrainUnderground[] underground = playerTrain.GetComponentsInChildren<PlayerTrainUnderground>();
        foreach (PlayerTrainUnderground u in underground)
        {
            if (bLeftSide)
            {
                u.SetLeftDoorsOpen(false);
            }
            else
            {
                u.SetRightDoorsOpen(false);
            }
        }
    }
}
