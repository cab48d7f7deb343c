/*
 * Drives an NPC's Animator from an NPCAnimation value, and on the server replicates that value as
 * a buffered RPC for the other peers to apply. Setting an equal animation again does nothing
 * unless forced. OnEnable forces a reapply once an animation has been set, so the animator matches
 * the stored value. Network start and RPC registration are forwarded to public events for other
 * components to hook.
 */
using System;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerNPCController : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Parameter names are hashed once and shared by all instances, so setters avoid string
    /// lookups.
    /// </summary>
    private static int A_bArmDrive_ID = Animator.StringToHash("bArmDrive");
    private static int A_bSitdown_ID = Animator.StringToHash("bSitdown");
    private static int A_bSaddle_ID = Animator.StringToHash("bSaddle");
    private static int A_bWalking_ID = Animator.StringToHash("bWalking");
    private static int A_bWave_ID = Animator.StringToHash("bWave");
    private static int A_bLookAround_ID = Animator.StringToHash("bLookAround");
    private static int A_bHoldArmOut_ID = Animator.StringToHash("bHoldArmOut");
    private static int A_bHoldObjectUp_ID = Animator.StringToHash("bHoldObjectUp");
    private static int A_CycleOffset_ID = Animator.StringToHash("CycleOffset");
    private static int A_BodyIndex_ID = Animator.StringToHash("BodyIndex");

    [SerializeField]
    private Animator animator;

    private byte RPC_CLIENT_NPC_ANIMATION;

    // NPCs can change their looks via clothing 
    private CharacterCustomize characterCustomize;
    private NPCAnimation playerNPCAnimation;
    // If we've initialized out animation. This is so when our gameObject becomes active, we can reapply the animation
    private bool bAnimationInit;

    // Event dispatchers
    public HawkAction<HawkNetworkObject> networkStart = new HawkAction<HawkNetworkObject>();
    public HawkAction<HawkNetworkObject> registerRPCs = new HawkAction<HawkNetworkObject>();

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_NPC_ANIMATION = networkObject.RegisterRPC(ClientNPCAnimation);

        registerRPCs?.Invoke(networkObject);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        networkStart?.Invoke(networkObject);
    }

    private void OnEnable()
    {
        if (bAnimationInit)
        {
            // Ensure we're in the right state once re-enabling our gameObject
            SetAnimation(playerNPCAnimation, false, true);
        }
    }

    // Applies animation to the controller
    public void SetAnimation(NPCAnimation playerNPCAnimation, bool bReplicate = true, bool bForce = false)
    {
        // Equality uses NPCAnimation's comparison, and bForce skips it, as OnEnable does.
        if (this.playerNPCAnimation == playerNPCAnimation && !bForce)
        {
            return;
        }

        this.playerNPCAnimation = playerNPCAnimation;

        if (animator)
        {
            // bAnimationInit is never reset, so the random CycleOffset in [0, 1] is set only when
            // the first animation is applied.
            if (!bAnimationInit)
            {
                // Give some variation to animations. We do this once each time they're activated
                bAnimationInit = true;
                animator.enabled = true;
                animator.keepAnimatorStateOnDisable = true;
                animator.SetFloat(A_CycleOffset_ID, UnityEngine.Random.value);
            }

            animator.SetBool(A_bArmDrive_ID, playerNPCAnimation.bDrive);
            animator.SetBool(A_bSitdown_ID, playerNPCAnimation.bSitdown);
            animator.SetBool(A_bSaddle_ID, playerNPCAnimation.bSaddle);
            animator.SetBool(A_bWalking_ID, playerNPCAnimation.bWalking);
            animator.SetBool(A_bWave_ID, playerNPCAnimation.bWave);
            animator.SetBool(A_bLookAround_ID, playerNPCAnimation.bLookAround);
            animator.SetBool(A_bHoldArmOut_ID, playerNPCAnimation.bHoldArmOut);
            animator.SetBool(A_bHoldObjectUp_ID, playerNPCAnimation.bHoldObjectUp);
            animator.SetInteger(A_BodyIndex_ID, (int)playerNPCAnimation.fullBodyIndex);
        }

        // Clients reach SetAnimation through ClientNPCAnimation with bReplicate true, but this
        // IsServer check keeps them from sending it on again.
        if (networkObject != null && networkObject.IsServer() && bReplicate)
        {
            networkObject.SendRPC(RPC_CLIENT_NPC_ANIMATION, true, RPCRecievers.OthersBuffered, playerNPCAnimation.SerializeNonAlloc());
        }
    }

    private void ClientNPCAnimation(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reverses SerializeNonAlloc on the sender: it reads the sized byte payload and
        // deserializes it back into an NPCAnimation.
        NPCAnimation anim = reader.ReadBytesAndSize().Deserialize<NPCAnimation>();
        SetAnimation(anim);
    }

    public NPCAnimation GetPlayerNPCAnimation()
    {
        return playerNPCAnimation;
    }

    public CharacterCustomize GetCharacterCustomize()
    {
        // Cached after the first successful lookup; while none is found, GetComponent runs again
        // on each call.
        if (characterCustomize == null)
        {
            characterCustomize = GetComponent<CharacterCustomize>();
        }

        return characterCustomize;
    }
}
