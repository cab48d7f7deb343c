/*
 * Farm job in which the player plows the ground. Progress is shown as the flattened-ground
 * percentage, and a fixed money reward is paid when the job completes.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

public class FarmPlowingJobMission : FarmDisplacementJobMission
{
    [SerializeField]
    private int money = 20;
    [SerializeField]
    private LocalizedString percentageText;
    protected override void OnFarmSetup(MeshGroundDisplacement groundDisplacement, bool bOnJob)
    {
        // Ground impact is allowed everywhere only while the player is on the job, and nowhere
        // otherwise; the Plow impactor type sets it apart from seeding.
        ApplyFarm(groundDisplacement, textureOverride, true, 0.1f, bOnJob ? MeshGroundAllowed.Everything : MeshGroundAllowed.None, MeshGroundImpactorType.Plow, true, 0.49f);
    }

    protected override void OnGroundPercentageUpdated(float raisedPercent, float flatternedPercent)
    {
        // The flattened percentage is truncated, so 73.9 shows as 73; the raised percentage is
        // ignored.
        UpdatePercentage(percentageText, (int)flatternedPercent);
    }

    protected override void OnClientJobStarted(PlayerController controller, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(controller, jobStartedTimeStep);

        // Resets the displayed progress to 0 when the job starts.
        OnGroundPercentageUpdated(0, 0);
    }

    public override void ServerJobCompleted(PlayerController playerController)
    {
        base.ServerJobCompleted(playerController);
        Transform playerTransform = playerController.GetPlayerTransform();
        if (playerTransform)
        {
            // Pays the fixed money amount as a money bag 5 units above the player.
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, money, playerTransform.position + Vector3.up * 5f, playerTransform.rotation);
        }
    }
}
