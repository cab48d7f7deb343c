using UnityEngine;

/// <summary>
/// Interaction that plays a gnome animation and gives the local player a pet reward they have not
/// unlocked yet.
/// </summary>
public class GardenGnomeReal : ActionInteract
{
    [SerializeField]
    private RewardPetData petReward;
    [SerializeField]
    private Animator animator;
    [SerializeField]
    private SkinnedMeshRenderer skinnedMeshRenderer;
    [SerializeField]
    private MeshRenderer meshRenderer;

    private bool bAnimating;
    private PlayerController playerController;

    protected override void OnInteract(PlayerController playerController)
    {
        // Blocks re-entry until AnimationEvent_End clears the flag.
        if (bAnimating)
        {
            return;
        }

        this.playerController = playerController;

        bAnimating = true;

        if (animator)
        {
            // This trigger name must match a parameter in the animator controller.
            animator.SetTrigger("tTrigger");
        }
    }

    /*
     * These two function names have special meaning for the animation event system. Changing these names will break the animation events!
     */

    public void AnimationEvent_Start()
    { 
        // Swaps the static mesh for the animated skinned mesh while the animation plays;
        // AnimationEvent_End swaps them back.
        if (skinnedMeshRenderer)
        {
            skinnedMeshRenderer.enabled = true;
        }

        if (meshRenderer)
        {
            meshRenderer.enabled = false;
        }
    }

    public void AnimationEvent_End()
    {
        bAnimating = false;

        //reward the dog specific pet
        if (playerController && playerController.IsLocal())
        {
            //Unlock via rewardPetData provided, execute even if pet was already unlocked, it will just do nothing if it's already unlocked
            if (petReward)
            {
                petReward.RewardLocal(playerController);
            }
        }

        //client side renderers
        if (skinnedMeshRenderer)
        {
            skinnedMeshRenderer.enabled = false;
        }

        if (meshRenderer)
        {
            meshRenderer.enabled = true;
        }
        playerController = null;
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController) || bAnimating)
        {
            return false;
        }

        //this interaction delegated a custom reward we want to give to the player
        //So the interaction itself isn't executable unless this condition is passed.
        if (playerController && playerController.IsLocal() && petReward && !petReward.IsRewardAlreadyUnlocked(playerController))
        {
            // Only the local player who still lacks the reward may enter; everyone else is
            // refused.
            return true;
        }
        return false;
    }
}
