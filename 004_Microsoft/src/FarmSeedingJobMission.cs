/*
 * Farm job in which the player seeds the ground. It tracks the flattened-ground percentage as
 * progress and pays a fixed money reward on completion.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

public class FarmSeedingJobMission : FarmDisplacementJobMission
{
    [SerializeField]
    private int money = 20;
    [SerializeField]
    private LocalizedString percentageText;
    protected override void OnFarmSetup(MeshGroundDisplacement groundDisplacement, bool bOnJob)
    {
        // Impact is allowed everywhere only while on the job; it uses the Seed impactor type, and
        // the flag after it is false, unlike plowing.
        ApplyFarm(groundDisplacement, textureOverride, true, 0.1f, bOnJob ? MeshGroundAllowed.Everything : MeshGroundAllowed.None, MeshGroundImpactorType.Seed, false, 0.49f);
    }

    protected override void OnGroundPercentageUpdated(float raisedPercent, float flatternedPercent)
    {
        // Only the flattened percentage is shown, truncated to an integer; for example, 49.6
        // displays as 49.
        UpdatePercentage(percentageText, (int)flatternedPercent);
    }

    protected override void OnClientJobStarted(PlayerController controller, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(controller, jobStartedTimeStep);

        // Shows 0 progress when the job starts.
        OnGroundPercentageUpdated(0, 0);
    }

    public override void ServerJobCompleted(PlayerController playerController)
    {
        base.ServerJobCompleted(playerController);
        Transform playerTransform = playerController.GetPlayerTransform();
        if (playerTransform)
        {
            // Spawns the fixed money reward 5 units above the player.
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, money, playerTransform.position + Vector3.up * 5f, playerTransform.rotation);
        }
    }
}
