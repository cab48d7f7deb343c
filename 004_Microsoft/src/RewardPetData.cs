/*
 * Rewards a pet given as an addressable prefab. Reward forwards the asset to the reward manager as
 * a Pet reward. RewardLocal then shows an unlock prompt to the local player and unlocks the pet,
 * unless IsRewardAlreadyUnlocked reports it as owned.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "RewardPet", menuName = "ScriptableObjects/Rewards/RewardPet", order = 1)]
public class RewardPetData : RewardData, IRewardLocal
{
    [SerializeField]
    AssetReference petPrefab = default;

    [SerializeField]
    Sprite unlockSprite = default;

    [SerializeField]
    private string text;
    [SerializeField]
    private LocalizedString textLoc;

    public override void Reward(System.Collections.Generic.IList<PlayerController> playerControllers)
    {
        RewardInternal(playerControllers);
    }

    /// <summary>
    /// Returns early for a null or non-local player, a missing unlocker, or a pet that is already
    /// owned. Otherwise it prompts with the sprite and localized text, then unlocks the pet.
    /// </summary>
    public void RewardLocal(PlayerController playerController)
    {
        if(!playerController || !playerController.IsLocal())
        {
            return;
        }

        PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
        if(!playerControllerUnlocker)
        {
            return;
        }

        if (IsRewardAlreadyUnlocked(playerController))
        {
            return;
        }

        playerControllerUnlocker.PromptUnlock(unlockSprite, textLoc.GetLocalizedString());
        playerControllerUnlocker.UnlockPet(petPrefab);
    }

    protected override void RewardInternal(System.Collections.Generic.IList<PlayerController> playerControllers, params object[] args)
    {
        RewardManagerInstance.Instance?.ServerReward(playerControllers, RewardType.Pet, new object[] { this });
    }

    /// <summary>
    /// Unlike the clothes and vehicle rewards, a null or non-local player counts as already
    /// unlocked here. A player with no unlocker also gives true. Only a present unlocker that
    /// reports the pet as locked yields false.
    /// </summary>
    public bool IsRewardAlreadyUnlocked(PlayerController localPlayerController)
    {
        if(!localPlayerController || !localPlayerController.IsLocal())
        {
            return true;
        }
        PlayerControllerUnlocker playerControllerUnlocker = localPlayerController.GetPlayerControllerUnlocker();
        if (playerControllerUnlocker)
        {
            if (!playerControllerUnlocker.IsPetUnlocked(petPrefab))
            {
                return false;
            }
        }
        return true;
    }
}
