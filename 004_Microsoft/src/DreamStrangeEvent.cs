/*
 * Reports whether players are near a trigger area. It sets an animator bool and raises
 * onNearByChanged when the first player enters and when the last one leaves. In NetworkStart,
 * bOnlyLocalPlayers decides whether it listens to the trigger's all-player or local-player events,
 * and IsNearBy queries the matching overlap list, so the events and the query agree. Nothing is
 * subscribed before NetworkStart runs.
 */
using HawkNetworking;
using UnityEngine;

public class DreamStrangeEvent : HawkNetworkBehaviour
{
    public delegate void DreamStrangeEventDelegate(bool bNearBy);
    /// <summary>
    /// Raised with true on first entry and false on last exit. IsNearBy gives the current state at
    /// any time.
    /// </summary>
    public DreamStrangeEventDelegate onNearByChanged;

    [SerializeField] private Animator animator;
    [SerializeField] private string nearByAnimatorBool = "bNearBy";
    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;
    /// <summary>
    /// Read in NetworkStart and IsNearBy. Changing it after NetworkStart would make IsNearBy check
    /// a different list from the events already subscribed.
    /// </summary>
    [SerializeField] private bool bOnlyLocalPlayers = false;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (bOnlyLocalPlayers)
        {
            characterTrigger.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnter;
            characterTrigger.onLastLocalPlayerExit += OnLastLocalPlayerExit;
        }
        else
        {
            characterTrigger.onFirstPlayerEnter += OnFirstPlayerEnter;
            characterTrigger.onLastPlayerExit += OnLastPlayerExit;
        }
    }

    /// <summary>
    /// The two local-player handlers below do the same work as this pair. Each pair matches the
    /// trigger events it is subscribed to.
    /// </summary>
    private void OnFirstPlayerEnter(PlayerCharacter playerCharacter)
    {
        //Set animation here
        if (animator)
        {
            animator.SetBool(nearByAnimatorBool, true);
        }

        if (onNearByChanged != null)
        {
            onNearByChanged(true);
        }
    }

    private void OnLastPlayerExit(PlayerCharacter playerCharacter)
    {
        //Revert animation here
        if (animator)
        {
            animator.SetBool(nearByAnimatorBool, false);
        }

        if (onNearByChanged != null)
        {
            onNearByChanged(false);
        }
    }

    private void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        //Set animation here
        if (animator)
        {
            animator.SetBool(nearByAnimatorBool, true);
        }

        if (onNearByChanged != null)
        {
            onNearByChanged(true);
        }
    }

    private void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        //Revert animation here
        if (animator)
        {
            animator.SetBool(nearByAnimatorBool, false);
        }

        if (onNearByChanged != null)
        {
            onNearByChanged(false);
        }
    }

    public bool IsNearBy()
    {
        if (bOnlyLocalPlayers)
        {
            // In local-only mode, remote players inside the trigger do not count as near.
            return characterTrigger.GetOverlappingLocalPlayers().Count > 0;
        }

        return characterTrigger.GetOverlappingPlayers().Count > 0;
    }
}
