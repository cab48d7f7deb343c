/*
 * Plays an Animator state or legacy Animation clip for a mission: the normal state once all
 * requirements are met, or a separate "completed" state once the mission identified by
 * missionGUIDStr is completed. Start subscribes OnVariableChanged to every requirement when the
 * callback system is on, and can also play at once. OnVariableChanged picks the completed or
 * normal branch, and PlayState checks requirements before playing and cascading to child
 * components. When the target object is inactive, PlayAnimation adds an enable-callback component
 * instead of playing, and AnimatorOnEnabled makes the same choice again once the object is
 * enabled. OnDestroy removes the delegate that Start stored.
 */
using System;
using UnityEngine;

public class MissionCommonComponentAnimation : MonoBehaviour
{
    /// <summary>
    /// Chooses which group of fields below is used: the Animator fields or the Animation fields.
    /// </summary>
    private enum MissionCommonComponentAnimationMode
    {
        Animator,
        Animation
    }

    [SerializeField]
    [Tooltip("Should check whether animation should play when a variable changes")]
    private bool bUseCallbackSystem = true;
    [SerializeField]
    [WorldMission(typeof(WorldMissionCommon))]
    private string missionGUIDStr;
    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;
    [SerializeField]
    private MissionCommonComponentAnimationMode animationMode;
    [SerializeField]
    private MissionCommonComponentAnimation[] childrenAnimations;

    [Header("Animator")]
    [SerializeField]
    private Animator animator;
    [SerializeField]
    private string stateName;
    [SerializeField]
    private string completedStateName;
    [SerializeField]
    private int animationLayer;

    [Header("Animation")]
    [SerializeField]
    private Animation animation;
    [SerializeField]
    private AnimationClip stateNameClip;
    [SerializeField]
    private AnimationClip completedStateNameClip;

    [SerializeField]
    private bool bPlayOnAwake;


    /// <summary>
    /// Kept so OnDestroy can remove the same delegate that Start registered.
    /// </summary>
    private WorldMissionCommon.OnMissionCommonVariableChanged variableChangedCallback;
    /// <summary>
    /// Only computed in Animator mode; IsAnimationPlaying compares against it.
    /// </summary>
    private int stateNameHash;

    /// <summary>
    /// Added lazily the first time playback is deferred; the null check keeps onEnable from gaining
    /// more than one subscription.
    /// </summary>
    private MissionCommonComponentEnableDisableCallback animatorEnableDisableCallback;

    void Start()
    {
        if (animationMode == MissionCommonComponentAnimationMode.Animator)
        {
            stateNameHash = Animator.StringToHash(stateName);
        }

        if (bUseCallbackSystem)
        {
            variableChangedCallback = OnVariableChanged;

            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].SetupVariableChangeCallback(variableChangedCallback, true);
            }
        }

        if (bPlayOnAwake)
        {
            if (HasMetRequirements())
            {
                // The arguments are ignored by OnVariableChanged. The requirement check here is
                // the only gate in front of the completed branch, which never checks requirements
                // itself.
                OnVariableChanged(null, null, 0);
            }
        }
    }

    void OnDestroy()
    {
        if (bUseCallbackSystem)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].UnsetupVariableChangeCallback(variableChangedCallback);
            }
        }
    }

    void OnVariableChanged(WorldMissionCommon mission, string variableGUID, int variableValue)
    {
        // If you are unsure what missions is getting triggered. You should always do a missionGUID check here too to make it safe (in case you have quests with the same var).
        if (System.Guid.TryParse(missionGUIDStr, out System.Guid i) == false)
        {
            return;
        }

        // The completed branch needs both a completed mission and a completed state configured for
        // the current mode. For example, in Animation mode with the mission completed but no
        // completedStateNameClip, control falls through to PlayState.
        if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(i) && (animationMode == MissionCommonComponentAnimationMode.Animator ? string.IsNullOrEmpty(completedStateName) == false : completedStateNameClip != null))
        {
            if (animationMode == MissionCommonComponentAnimationMode.Animator)
            {
                PlayAnimation(completedStateName);
            }
            else if (completedStateNameClip)
            {
                PlayAnimation(completedStateNameClip.name);
            }
        }
        else
        {
            PlayState();
        }
    }
    /// <summary>
    /// Does nothing unless every requirement is met, and then plays the configured normal state.
    /// </summary>
    public void PlayState()
    {
        if (HasMetRequirements())
        {
            bool bStateFound = false;

            if (animationMode == MissionCommonComponentAnimationMode.Animator)
            {
                if (animator && string.IsNullOrEmpty(stateName) == false)
                {
                    PlayAnimation(stateName);
                    bStateFound = true;
                }
            }
            else if (animation && stateNameClip)
            {
                PlayAnimation(stateNameClip.name);
                bStateFound = true;
            }

            if (bStateFound == false)
            {
                // Reached when no state or clip is configured, or when the component for the mode
                // is missing. With neither animator nor animation assigned, this ends in
                // OnAnimationPlay(false).
                PlayAnimation(null);
            }

            if (childrenAnimations != null)
            {
                foreach (MissionCommonComponentAnimation childAnimation in childrenAnimations)
                {
                    childAnimation.PlayState();
                }
            }
        }
    }

    /// <summary>
    /// Returns early without calling OnAnimationPlay when the requested Animator state is already
    /// current.
    /// </summary>
    void PlayAnimation(string stateName)
    {
        bool bFoundAnimation = false;

        if (animationMode == MissionCommonComponentAnimationMode.Animator)
        {
            if (animator)
            {
                int hashOfState = Animator.StringToHash(stateName);

                // If already playing the state, never interrupt.
                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == hashOfState)
                {
                    return;
                }

                // Had to do this fix due to Animator bug. They have it in 2022.
                if (animator.gameObject.activeInHierarchy == false)
                {
                    if (animatorEnableDisableCallback == null)
                    {
                        animatorEnableDisableCallback = animator.gameObject.GetOrAddComponent<MissionCommonComponentEnableDisableCallback>();
                        if (animatorEnableDisableCallback)
                        {
                            animatorEnableDisableCallback.onEnable += AnimatorOnEnabled;
                        }
                    }
                }
                else
                {
                    // Keeps the reached state if the object is later disabled, so re-enabling does
                    // not reset it.
                    animator.keepAnimatorStateOnDisable = true;
                    // Crossfade lasting 0.1 seconds on animationLayer, starting at time offset 0,
                    // with the transition beginning at 0.2 normalized time.
                    animator.CrossFadeInFixedTime(hashOfState, 0.1f, animationLayer, 0f, 0.2f);
                }

                // Call an update so that, the state is updated now and no delay happens.
                animator.Update(0f);
                // Runs even when playback was deferred because the object is inactive.
                OnAnimationPlay(true);

                bFoundAnimation = true;
            }
        }
        else if (animation)
        {
            // Had to do this fix due to Animation bug. They have it in 2022.
            if (animation.gameObject.activeInHierarchy == false)
            {
                if (animatorEnableDisableCallback == null)
                {
                    animatorEnableDisableCallback = animation.gameObject.GetOrAddComponent<MissionCommonComponentEnableDisableCallback>();
                    if (animatorEnableDisableCallback)
                    {
                        animatorEnableDisableCallback.onEnable += AnimatorOnEnabled;
                    }
                }
            }
            else
            {
                // Crossfade lasting 0.2 seconds; Sample then applies the pose in the same frame.
                animation.CrossFade(stateName, 0.2f);
                animation.Sample();
            }
            
            OnAnimationPlay(true);
            
            bFoundAnimation = true;
        }

        if (bFoundAnimation == false)
        {
            OnAnimationPlay(false);
        }
    }

    /// <summary>
    /// Subscribed permanently, so this runs on every enable of the animated object. Unlike
    /// OnVariableChanged, it plays the completed state without a requirement check, and otherwise
    /// falls back to PlayState.
    /// </summary>
    void AnimatorOnEnabled()
    {
        if (animationMode == MissionCommonComponentAnimationMode.Animator)
        {
            if (string.IsNullOrEmpty(completedStateName) == false)
            {
                if (System.Guid.TryParse(missionGUIDStr, out System.Guid i))
                {
                    // If the mission is completed, play the completed state.
                    if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(i))
                    {
                        PlayAnimation(completedStateName);
                        return;
                    }
                }
            }
        }
        else
        {
            if (completedStateNameClip)
            {
                if (System.Guid.TryParse(missionGUIDStr, out System.Guid i))
                {
                    // If the mission is completed, play the completed state.
                    if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(i))
                    {
                        PlayAnimation(completedStateNameClip.name);
                        return;
                    }
                }
            }
        }

        PlayState();

        
    }

    /// <summary>
    /// Subclass hook; the flag is true whenever an animator or animation component was present,
    /// including deferred playback.
    /// </summary>
    protected virtual void OnAnimationPlay(bool bPlayingFromAnimator)
    {

    }

    /// <summary>
    /// An empty array counts as met; the loop stops at the first requirement that fails.
    /// </summary>
    private bool HasMetRequirements()
    {
        for (int i = 0; i < requirements.Length; i++)
        {
            if (requirements[i].IsRequirementsMet() == false)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// In Animator mode, returns true during any transition on animationLayer, or while the current
    /// state is stateName at normalizedTime up to 1. A state at 1.3 returns false, and so does the
    /// completed state. In Animation mode, any playing clip counts.
    /// </summary>
    public virtual bool IsAnimationPlaying()
    {
        if (animationMode == MissionCommonComponentAnimationMode.Animator)
        {
            if (animator)
            {
                if (animator.GetNextAnimatorClipInfoCount(animationLayer) != 0)
                {
                    return true;
                }
                
                AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(animationLayer);
                return (stateInfo.shortNameHash == stateNameHash && stateInfo.normalizedTime <= 1f);
            }
        }
        else if (animation)
        {
            return animation.isPlaying;
        }

        return false;
    }
}
