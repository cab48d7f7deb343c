/*
 * Keeps an animator bool true while at least one player is inside a trigger, switching it through
 * the trigger's first-enter and last-exit events.
 */
using UnityEngine;
using HawkNetworking;

public class AnimationNearByTrigger : HawkNetworkSubBehaviour
{
    [SerializeField]
    private Animator animator;
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField]
    private string animationBoolString = "bIsPlayerNearby";

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Players already inside at start would never raise a first-enter event, so the bool is
        // set directly. Null is fine because the handler ignores the player argument.
        if (characterTrigger.ContainsPlayers())
        {
            OnFirstPlayerEnter(null);
        }

        characterTrigger.onFirstPlayerEnter += OnFirstPlayerEnter;
        characterTrigger.onLastPlayerExit += OnLastPlayerExit;
    }

    private void OnFirstPlayerEnter(PlayerCharacter playerCharacter)
    {
        if (animator)
        {
            animator.SetBool(animationBoolString, true);
        }
    }

    private void OnLastPlayerExit(PlayerCharacter playerCharacter)
    {
        if (animator)
        {
            animator.SetBool(animationBoolString, false);
        }
    }
}
