/*
 * Rewards a vehicle given as an addressable prefab. Reward forwards the asset to the reward
 * manager as a Vehicle reward. RewardLocal then resolves the prefab through the vehicle manager,
 * prompts the local player and unlocks the vehicle. Ownership is checked by the resolved vehicle's
 * guid.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "RewardVehicle", menuName = "ScriptableObjects/Rewards/RewardVehicle", order = 1)]
public class RewardVehicleData : RewardData, IRewardLocal
{
    [SerializeField]
    private Sprite unlockSprite = default;

    [SerializeField]
    private AssetReference vehiclePrefab = default;

    [SerializeField]
    private LocalizedString textLocalized;

    public override void Reward(System.Collections.Generic.IList<PlayerController> playerControllers)
    {
        RewardInternal(playerControllers);
    }

    /// <summary>
    /// The checks run in this order: local player, unlocker, already unlocked, assigned prefab,
    /// resolvable vehicle reference. Any failed check returns without a prompt. The prompt comes
    /// before the unlock.
    /// </summary>
    public void RewardLocal(PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
        if (!playerControllerUnlocker)
        {
            return;
        }

        if (IsRewardAlreadyUnlocked(playerController))
        {
            return;
        }

        if (vehiclePrefab == null)
        {
            return;
        }

        VehicleAssetReference vehicleRef = VehicleManager.Instance.GetVehicleReference(vehiclePrefab);
        if (vehicleRef == null)
        {
            return;
        }

        playerControllerUnlocker.PromptUnlock(unlockSprite, textLocalized.GetLocalizedString());
        playerControllerUnlocker.UnlockVehicle(vehicleRef);
    }

    protected override void RewardInternal(System.Collections.Generic.IList<PlayerController> playerControllers, params object[] args)
    {
        RewardManagerInstance.Instance?.ServerReward(playerControllers, RewardType.Vehicle, new object[] { this });
    }

    /// <summary>
    /// Returns false for a null or non-local player. With an unlocker and a resolvable vehicle, it
    /// returns the unlocker's answer for that guid. With no unlocker or an unresolvable prefab, it
    /// returns true, so RewardLocal stops there.
    /// </summary>
    public bool IsRewardAlreadyUnlocked(PlayerController localPlayerController)
    {
        if (!localPlayerController || !localPlayerController.IsLocal())
        {
            return false;
        }

        PlayerControllerUnlocker playerControllerUnlocker = localPlayerController.GetPlayerControllerUnlocker();
        if (playerControllerUnlocker)
        {
            VehicleAssetReference vehicleRef = VehicleManager.Instance.GetVehicleReference(vehiclePrefab);
            if (vehicleRef != null)
            {
                return playerControllerUnlocker.IsVehicleUnlocked(vehicleRef.vehicleGuid);
            }
        }
        return true;
    }
}
