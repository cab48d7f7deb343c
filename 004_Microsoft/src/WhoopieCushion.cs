/*
 * Deflates a cushion while its stand button is held, and reinflates it on release or from an
 * animation event. Only the server changes state. It broadcasts the network timestep with the new
 * flag, and clients apply it unless the timestep is older than the last one seen. Both sides then
 * run SetDeflat_Internal to update the animator and the legacy Animation.
 */
using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.Events;

public class WhoopieCushion : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_DEFLATE = byte.MaxValue;

    public Action onDeflated;

    [SerializeField]
    private StandButton standButton;

    [SerializeField]
    private Animator animator;

    [SerializeField]
    private Animation animation;

    [SerializeField]
    private AnimationClip deflatedClip;

    [SerializeField]
    private AnimationClip inflatedClip;

    private bool bDeflat = false;

    /// <summary>
    /// Latest timestep applied on a client; an equal timestep is still accepted.
    /// </summary>
    private ulong previousDeflatTimestep = 0;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_DEFLATE = networkObject.RegisterRPC(ClientSetDeflat);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        standButton.onButtonPressed.AddListener(OnButtonPressed);
        standButton.onButtonUnpressed.AddListener(OnButtonUnpressed);
    }

    private void OnButtonPressed()
    {
        if (!bDeflat)
        {
            if (animator)
            {
                // Ignores a press while the animator's current state has not reached its end, or
                // while the legacy animation is playing, so a press mid-animation does nothing.
                if (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1.0f)
                {
                    return;
                }
            }

            if(animation && animation.isPlaying)
            {
                return;
            }

            SetDeflat(true);
        }
    }

    private void OnButtonUnpressed()
    {
        SetDeflat(false);
    }

    private void ClientSetDeflat(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the change when it sent it, so it skips the echo.
        if(networkObject.IsServer())
        {
            return;
        }
        ulong timestep = reader.ReadUInt64();
        if(previousDeflatTimestep > timestep)
        {
            return;
        }

        previousDeflatTimestep = timestep;
        
        // Read after the timestep, matching the order in which SetDeflat writes them.
        bool bNewDeflat = reader.ReadBoolean();
        SetDeflat_Internal(bNewDeflat);
    }

    // Called from animation
    public void ReInflat()
    {
        SetDeflat(false);
    }

    private void SetDeflat(bool bDeflat)
    {
        if (!IsServer())
        {
            return;
        }

        if(this.bDeflat == bDeflat)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_DEFLATE, true, HawkNetworking.RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bDeflat);
        SetDeflat_Internal(bDeflat);
    }

    private void SetDeflat_Internal(bool bDeflat)
    {
        this.bDeflat = bDeflat;

        if (animator)
        {
            animator.SetBool("bDeflat", bDeflat);
            // Update(0) makes the animator act on the new bool at once rather than on the next
            // frame.
            animator.Update(0);
        }
        if(animation)
        {
            if(bDeflat)
            {
                if(deflatedClip)
                {
                    animation.PlayQueued(deflatedClip.name);
                }
            }
            else
            {
                if(inflatedClip)
                {
                    animation.PlayQueued(inflatedClip.name);
                }
            }
            animation.Sample();
        }

        // onDeflated fires on the change to false, that is, when the cushion reinflates.
        if(!bDeflat)
        {
            onDeflated?.Invoke();
        }
    }
}
