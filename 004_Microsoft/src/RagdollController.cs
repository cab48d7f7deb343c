/*
 * Drives a networked player's switch between animated (active) ragdoll and limp ragdoll, plus a
 * knockout state shown by a spinning effect above the head. The server decides. Knockout, Ragdoll,
 * Wakeup and the per-frame hip check all lead into SetIsActiveRagdoll, which acts only on the
 * server. It broadcasts the new state by RPC, applies it locally, and stops or restarts every
 * joint targeter. Clients apply the broadcast in ClientSetIsRagdoll and mirror the effect in
 * ClientKnockoutEffectState, each dropping messages whose timestep stamp is not newer than the
 * last one applied.
 */
using HawkNetworking;
using System;
using UnityEngine;
using Utils;

[DisallowMultipleComponent]
public class RagdollController : HawkNetworkSubBehaviour
{
    /// <summary>
    /// RPC ids handed out by RegisterRPCs; they stay zero until it runs.
    /// </summary>
    byte RPC_CLIENT_RAGDOLLCONTROLLER_KNOCKOUT_EFFECT_STATE;
    byte RPC_CLIENT_SET_IS_RAGDOLL;
    byte RPC_CLIENT_ON_KNOCKOUT;

    /// <summary>
    /// Seconds a limp player must stay down before Wakeup may restore it, unless the wakeup is
    /// forced.
    /// </summary>
    const float KnockoutTime = 2.0f;
    /// <summary>
    /// Minimum seconds after any ragdoll, knockout or wakeup before another knockout is accepted.
    /// </summary>
    const float KnockoutWait = 0.5f;
    /// <summary>
    /// Spin rate of the knockout effect in degrees per second, since Transform.Rotate takes
    /// degrees.
    /// </summary>
    const float KnockoutEffectSpeed = 150f;

    public Action<RagdollController, bool> onSetActiveRagdollChanged;
    public Action onServerRagdoll;
    public Action onServerKnockout;
    public Action onServerWakeup;

    [SerializeField] GameObject     knockoutEffect;
    [SerializeField] Transform      headCenterTransform;
    [SerializeField] PlayerRumbleDataScriptableObject knockoutRumbleData;

    RagdollAnimTarget hipRagdollTarget;
    RagdollAnimTarget[] ragdollJointTargeters;

    /// <summary>
    /// Makes the first SetIsActiveRagdoll call broadcast even when the value matches the starting
    /// true.
    /// </summary>
    bool bInitalStartup = false;
    bool bIsActiveRagdoll = true;
    /// <summary>
    /// While set, neither SetIsActiveRagdoll nor Knockout changes anything.
    /// </summary>
    bool bLockRagdollState = false;

    /// <summary>
    /// Time.time of the last ragdoll, knockout or wakeup; both the KnockoutWait and KnockoutTime
    /// checks measure from it.
    /// </summary>
    float knockoutTime = 0.0f;
    bool bKnockedout = false;
    /// <summary>
    /// Vertical offset from head centre to effect as placed in the prefab, captured once in Awake.
    /// </summary>
    float knockoutEffectDistance;

    PlayerCharacter playerCharacter;
    PlayerBody playerBody;

    RagdollHandJoint leftHand;
    RagdollHandJoint rightHand;

    /// <summary>
    /// Newest timestep stamps applied on this client; older or equal stamps are dropped.
    /// </summary>
    ulong previousRagdollStamp = 0;
    ulong previousKnockoutStamp = 0;

    void Awake()
    {
        playerCharacter = GetComponent<PlayerCharacter>();
        // Every targeter under this object; the stop and start loops act on all of them.
        ragdollJointTargeters = GetComponentsInChildren<RagdollAnimTarget>();
        // Starts hidden so the effect only appears on knockout.
        SetKnockoutEffectActive(false);

        if (headCenterTransform)
        {
            knockoutEffectDistance = knockoutEffect.transform.position.y - headCenterTransform.position.y;
        }
    }

    void Start()
    {
        if (playerCharacter)
        {
            playerBody = playerCharacter.GetPlayerBody();
        }

        if (playerBody)
        {
            // The hip targeter is held separately so CheckHipTarget can toggle it on its own.
            hipRagdollTarget = playerBody.GetComponent<RagdollAnimTarget>();
            leftHand = playerBody.GetLeftHand();
            rightHand = playerBody.GetRightHand();

            if (leftHand)
            {
                leftHand.onGrabbed += OnGrabbed;
                leftHand.onUngrabbed += OnUngrabbed;
            }

            if (rightHand)
            {
                rightHand.onGrabbed += OnGrabbed;
                rightHand.onUngrabbed += OnUngrabbed;
            }
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_RAGDOLLCONTROLLER_KNOCKOUT_EFFECT_STATE = networkObject.RegisterRPC(ClientKnockoutEffectState, RPCValidateMask.None);
        RPC_CLIENT_SET_IS_RAGDOLL = networkObject.RegisterRPC(ClientSetIsRagdoll, RPCValidateMask.None);
        RPC_CLIENT_ON_KNOCKOUT = networkObject.RegisterRPC(ClientOnKnockout, RPCValidateMask.None);
    }

    void Update()
    {
        UpdateKnockoutEffect();

        // Only the server evaluates the hip rule; clients follow through the state RPC.
        if (networkObject != null && networkObject.IsServer())
        {
            CheckHipTarget();
        }
    }

    void CheckHipTarget()
    {
        if (!leftHand || !rightHand)
        {
            return;
        }

        // Both hands must hold a non-player moveable; one hand is not enough.
        bool bIsGrabbingObject =    (leftHand.IsGrabbingNonPlayerMoveable() && rightHand.IsGrabbingNonPlayerMoveable());
        
        if(bIsGrabbingObject)
        {
            // Any case other than a two-handed hold restores hip targeting, re-evaluated every
            // frame.
            hipRagdollTarget?.StopTargeting();
        } else
        {
            hipRagdollTarget?.StartTargeting();
        }

        // A two-handed hold while not grounded sends an active player limp through Ragdoll.
        if(bIsGrabbingObject && IsActiveRagdoll() && playerCharacter)
        {
            PlayerCharacterMovement playerMovement = playerCharacter.GetPlayerCharacterMovement();
            if (playerMovement && !playerMovement.IsGrounded())
            {
                Ragdoll();
            }
        }
    }

    void UpdateKnockoutEffect()
    {
        if (!knockoutEffect || !knockoutEffect.activeSelf)
        {
            return;
        }

        if (headCenterTransform)
        {
            // Follows the head each frame at the offset captured in Awake, so the effect stays
            // above the head as the body moves.
            knockoutEffect.transform.position = headCenterTransform.position + Vector3.up * knockoutEffectDistance;
            knockoutEffect.transform.Rotate(Vector3.up, Time.deltaTime * KnockoutEffectSpeed);
        }
    }

    void ForceRagdollAnimToStopTargeting()
    {
        // The lock is keyed on this controller and is undone by ForceRagdollAnimToStartTargeting.
        for (int i = 0; i < ragdollJointTargeters.Length; ++i)
        {
            ragdollJointTargeters[i].StopTargeting();
            ragdollJointTargeters[i].LockTarget(this);
        }
    }

    void ForceRagdollAnimToStartTargeting()
    {
        // Unlocks before starting, the reverse of the stop loop's order.
        for (int i = 0; i < ragdollJointTargeters.Length; ++i)
        {
            ragdollJointTargeters[i].UnlockTarget(this);
            ragdollJointTargeters[i].StartTargeting();
        }
    }

    public void SetRagdollAnimStrength(RagdollAnimTarget.DriveType driveType)
    {
        for (int i = 0; i < ragdollJointTargeters.Length; ++i)
        {
            // Applies the given drive to every joint; SetRagdollAnimDefault goes back to the
            // argument-free StartTargeting.
            ragdollJointTargeters[i].StartTargeting(driveType, false);
        }
    }

    public void SetRagdollAnimDefault()
    {
        for (int i = 0; i < ragdollJointTargeters.Length; ++i)
        {
            ragdollJointTargeters[i].StartTargeting();
        }
    }

    public void Ragdoll()
    {
        // knockoutTime is stamped even if the state change was refused, so a Knockout within
        // KnockoutWait is still blocked.
        SetIsActiveRagdoll(false);
        knockoutTime = Time.time;
    }

    public void Knockout()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (bLockRagdollState)
        {
            return;
        }

        // This way we don't perpetually get knocked out by a sticky rigidbody.
        if (Time.time - knockoutTime < KnockoutWait)
        {
            return;
        }

        // Example: a Ragdoll at t=5.0 makes a Knockout at 5.3 return early and one at 5.6 proceed.
        // A player already knocked out is not knocked out again, so the timer is not extended.
        if(!bKnockedout)
        {
            bKnockedout = true;

            knockoutTime = Time.time;

            // Sent to all so every machine runs ClientOnKnockout, where only the local player's
            // controller plays rumble.
            networkObject.SendRPC(RPC_CLIENT_ON_KNOCKOUT, RPCRecievers.All);
            SetKnockoutEffectActive(true);
            SetIsActiveRagdoll(false);
            onServerKnockout?.Invoke();
        }
    }

    public void Wakeup(bool bForce = false)
    {
        // Nothing to do if the player is already active.
        if (!playerCharacter || IsActiveRagdoll())
        {
            return;
        }

        // A forced wakeup skips both the grounded-or-still test and the KnockoutTime wait.
        bool bCanWakeup = bForce;

        PlayerCharacterMovement playerMovement = playerCharacter.GetPlayerCharacterMovement();
        if (playerMovement)
        {
            bCanWakeup |= playerMovement.IsGrounded();
        }

        if (!bCanWakeup && playerMovement)
        {
            // Velocity is only consulted when not grounded, so a player lying still on something
            // not counted as ground can still get up.
            bCanWakeup |= playerMovement.IsVelocityApproximatelyZero();
        }

        if (bCanWakeup)
        {
            // Example: knocked out at 10.0 and grounded at 11.5, the player stays limp; at 12.1
            // the 2 s have passed and control returns.
            if (bForce || (Time.time - knockoutTime > KnockoutTime))
            {
                SetIsActiveRagdoll(true);

			    knockoutTime = Time.time;

                // A plain Ragdoll leaves bKnockedout false, so only real knockouts hide the effect
                // and raise onServerWakeup.
                if (bKnockedout)
                {
                    SetKnockoutEffectActive(false);
                    bKnockedout = false;
                    onServerWakeup?.Invoke();
                }
            }
        }
    }

    void OnGrabbed(GameObject ungrabbedObject)
    {
    }

    void OnUngrabbed(GameObject grabbedObject)
    {
    }

    void SetIsActiveRagdoll(bool bIsActiveRagdoll)
    {
        // Clients never change state here; they wait for ClientSetIsRagdoll.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (!bLockRagdollState && (this.bIsActiveRagdoll != bIsActiveRagdoll || !bInitalStartup))
        {
            bInitalStartup = true;

            // Sends the server timestep with the value so clients can drop out-of-order updates.
            networkObject.SendRPC(RPC_CLIENT_SET_IS_RAGDOLL, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bIsActiveRagdoll);
            // The server applies the value directly because ClientSetIsRagdoll ignores calls on
            // the server.
            SetIsActiveRagdoll_Internal(bIsActiveRagdoll);

            if (bIsActiveRagdoll)
            {
                ForceRagdollAnimToStartTargeting();
            } else {
                ForceRagdollAnimToStopTargeting();
                onServerRagdoll?.Invoke();
            }

            // Hands reset pointing on every accepted state change.
            leftHand?.ResetPointing();
            rightHand?.ResetPointing();
        }
    }

    void SetIsActiveRagdoll_Internal(bool bIsActiveRagdoll)
    {
        this.bIsActiveRagdoll = bIsActiveRagdoll;
        onSetActiveRagdollChanged?.Invoke(this, bIsActiveRagdoll);
    }

    void SetKnockoutEffectActive(bool bActive)
    {
        if(!knockoutEffect)
        {
            return;
        }

        // Returning when unchanged also skips the RPC, so repeated calls do not resend.
        if(knockoutEffect.activeSelf == bActive)
        {
            return;
        }

        knockoutEffect.SetActive(bActive);

        if (networkObject != null && networkObject.IsServer())
        {
            // Sent to others only, since the server already toggled its own copy. Clients run this
            // same method from the RPC, and the server check keeps them from re-broadcasting.
            networkObject.SendRPC(RPC_CLIENT_RAGDOLLCONTROLLER_KNOCKOUT_EFFECT_STATE, RPCRecievers.Others, HawkNetworkManager.DefaultInstance.GetTimestep(), bActive);
        }
    }

    public bool IsActiveRagdoll()
    {
        return bIsActiveRagdoll;
    }

    public void LockRagdollState()
    {
        bLockRagdollState = true;
    }

    public void UnlockRagdollState()
    {
        bLockRagdollState = false;
    }

    public float GetTimeSinceWakeup()
    {
        // Returns the stored Time.time stamp itself, not an elapsed duration.
        return knockoutTime;
    }

    public bool IsKnockedout()
    {
        return bKnockedout;
    }

    void ClientSetIsRagdoll(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server also receives the All broadcast but has already applied the value.
        if (networkObject.IsServer())
        {
            return;
        }

        ulong stamp = reader.ReadUInt64();
        // Example: after stamp 10, arrivals of 9 or 10 are dropped while 11 is applied and becomes
        // the new mark. The stamp is read before the bool to match the send order.
        if (previousRagdollStamp >= stamp)
        {
            return;
        } else
        {
            previousRagdollStamp = stamp;
        }

        bool bActive = reader.ReadBoolean();
        SetIsActiveRagdoll_Internal(bActive);
    }

    void ClientKnockoutEffectState(HawkNetReader reader, HawkRPCInfo info)
    {
        // No server guard is needed here because the server sends this to others only.
        ulong stamp = reader.ReadUInt64();
        if(previousKnockoutStamp >= stamp)
        {
            return;
        }else
        {
            previousKnockoutStamp = stamp;
        }

        SetKnockoutEffectActive(reader.ReadBoolean());
    }

    void ClientOnKnockout(HawkNetReader reader, HawkRPCInfo info)
    {
        // Rumble plays only for the knocked-out player's own local controller.
        if (playerCharacter)
        {
            PlayerController playerController = playerCharacter.GetPlayerController();
            if (playerController && playerController.IsLocal() && knockoutRumbleData)
            {
                knockoutRumbleData.PlayOneShot(playerController);
            }
        }
    }
}
