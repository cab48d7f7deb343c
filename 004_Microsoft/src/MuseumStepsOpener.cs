/*
 * Has the server open a MuseumSteps once the player vehicle is replaced, and close it when this
 * object is destroyed. Separately, it gives the flying car reward on the client whose local player
 * enters the reward trigger, if the named mission is completed. The steps are found at runtime by
 * parsing museumStepsGUIDStr and taking the first GUID component registered under it.
 */
using HawkNetworking;
using UnityEngine;

public class MuseumStepsOpener : HawkNetworkBehaviour
{
    [SerializeField]
    private string museumStepsGUIDStr;
    [SerializeField]
    private WorldDynamicObject playerVehicle;

    [SerializeField]
    [WorldMission]
    private string completedMissionForReward;
    [SerializeField]
    private WobblyPlayerCharacterTrigger rewardTrigger;
    [SerializeField]
    private RewardVehicleData flyingCarReward;

    MuseumSteps museumSteps;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        rewardTrigger.onLocalPlayerEnter += OnLocalPlayerEnterRewardTrigger;

        // Only the server subscribes, since ServerSetOpen does nothing elsewhere.
        if (networkObject.IsServer() && playerVehicle)
        {
            playerVehicle.onReplacement += OnVehicleReplaced;
        }
    }

    private void OnVehicleReplaced(HawkNetworkObject replacementObject)
    {
        // An unparseable GUID string means the steps are never found or opened.
        if(System.Guid.TryParse(museumStepsGUIDStr, out var guid))
        {
            var guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
            if(guidComponent)
            {
                museumSteps = guidComponent.GetComponent<MuseumSteps>();
                if(museumSteps)
                {
                    museumSteps.ServerSetOpen(true);
                }
            }
        }
    }

    private void OnLocalPlayerEnterRewardTrigger(PlayerCharacter playerCharacter)
    {
        // Runs only for the local player, so RewardLocal is called on that client alone.
        if(System.Guid.TryParse(completedMissionForReward, out var guid))
        {
            if(UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(guid))
            {
                if(flyingCarReward && playerCharacter && playerCharacter.GetPlayerController())
                {
                    flyingCarReward.RewardLocal(playerCharacter.GetPlayerController());
                }
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // museumSteps is set only after a replacement found the steps, so nothing is closed if the
        // vehicle was never replaced.
        if(museumSteps)
        {
            museumSteps.ServerSetOpen(false);
        }
    }
}
