/*
 * Offers a pet reward at the fuse puzzle. Interaction is available only when the base rules allow
 * it, the fuse system reports complete, and this player has not yet unlocked the pet. Interacting
 * grants the pet locally.
 */
using UnityEngine;

public class PuzzleOutletMonsterFuseActionInteract : ActionInteract
{
    [SerializeField]
    private PuzzleOutletMonsterFuseSystem fuseSystem;

    [SerializeField]
    private RewardPetData rewardPet;

    protected override void OnInteract(PlayerController playerController)
    {
        if(rewardPet)
        {
            rewardPet.RewardLocal(playerController);
        }
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if(!base.IsAvaliableToEnter(playerController))
        {
            return false;
        }

        if(!fuseSystem || !fuseSystem.IsComplete())
        {
            return false;
        }

        if(!rewardPet || rewardPet.IsRewardAlreadyUnlocked(playerController))
        {
            return false;
        }

        return true;
    }
}
