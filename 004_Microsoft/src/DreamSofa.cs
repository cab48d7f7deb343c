/*
 * Shows the sofa through the animator's bVisible flag while at least one local player is in the
 * trigger, and hides it once the last local player leaves.
 */
using HawkNetworking;
using UnityEngine;

public class DreamSofa : HawkNetworkBehaviour
{
    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField] private Animator sofaAnimator;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        var characters = characterTrigger.GetOverlappingLocalPlayers();
        // Covers a local player already inside before the events are hooked; checking the first
        // overlapping player is enough to show the sofa.
        if (characters != null && characters.Count > 0 && characters[0])
            OnFirstLocalPlayerEnter(characters[0]);

        characterTrigger.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnter;
        characterTrigger.onLastLocalPlayerExit += OnLastLocalPlayerExit;
    }

    private void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        if (sofaAnimator)
            sofaAnimator.SetBool("bVisible", true);
    }

    private void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        if (sofaAnimator)
            sofaAnimator.SetBool("bVisible", false);
    }
}
