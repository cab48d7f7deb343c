/*
 * Rewards a set of clothing pieces. Reward hands the asset to the reward manager as a Clothes
 * reward. RewardLocal then runs for the local player, shows one unlock prompt and unlocks each
 * piece through the player's unlocker. IsRewardAlreadyUnlocked lets RewardLocal skip a player who
 * already owns every piece.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "RewardClothes", menuName = "ScriptableObjects/Rewards/RewardClothes", order = 1)]
public class RewardClothesData : RewardData, IRewardLocal
{
    [SerializeField]
    Sprite unlockSprite = default;

    [SerializeField, ClothingPieceMenu(ClothingSelectionType.Hat, ClothingSelectionType.Top, ClothingSelectionType.Bottom)]
    ClothingPiece[] clothingPieces = default;

    [SerializeField]
    private string text;
    [SerializeField]
    private LocalizedString textLoc;

    public override void Reward(IList<PlayerController> playerControllers)
    {
        RewardInternal(playerControllers);
    }

    /// <summary>
    /// Acts only on the local player when that player has an unlocker. It prompts before unlocking,
    /// and it unlocks every listed piece even if some are already owned.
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
        foreach(var clothingPiece in clothingPieces)
        {
            playerControllerUnlocker.UnlockClothing(this, clothingPiece);
        }
    }

    protected override void RewardInternal(IList<PlayerController> playerControllers, params object[] args)
    {
        // Passes the asset itself as the only argument. The null-conditional skips the call when
        // no manager instance exists.
        RewardManagerInstance.Instance?.ServerReward(playerControllers, RewardType.Clothes, new object[] { this });
    }

    /// <summary>
    /// Returns false for a null or non-local player, and true when the player has no unlocker.
    /// Otherwise it returns true only if every piece is unlocked, so one missing piece out of three
    /// gives false. An empty piece list gives true, which stops RewardLocal from prompting.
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
            foreach (var clothingPiece in clothingPieces)
            {
                if (!playerControllerUnlocker.IsClothingUnlocked(clothingPiece))
                {
                    return false;
                }
            }
        }
        return true;
    }
}
