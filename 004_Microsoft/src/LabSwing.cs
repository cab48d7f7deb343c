/*
 * Plays a swing animation when a player enters its trigger and keeps replaying it while anyone is
 * still inside, with the Animator enabled only on the server. An entry schedules a trigger one
 * second later, and the bAnimationPlaying flag keeps repeated entries from stacking. Animation
 * events clear the flag, reschedule if the trigger is still occupied, and start or stop a looping
 * sound. Sound changes go through one RPC carrying a bool, so every receiver creates or stops its
 * own FMOD instance at soundTransform.
 */
using FMOD;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using System.Collections;
using UnityEngine;
using Random = UnityEngine.Random;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class LabSwing : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_LOOP_SOUND;

    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;

    [SerializeField] private Transform soundTransform;
    [SerializeField, EventRef] private string loopSound = "event:/Objects/MountainBase/ScienceLab/Objects_ScienceLab_MoveScales";

    /// <summary>
    /// Set as soon as a delayed play is scheduled and cleared only by AnimationEvent_Finished, so
    /// no second play is scheduled in between.
    /// </summary>
    private bool bAnimationPlaying;
    private Animator animator;
    private EventInstance eventInstance;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Subscribed in NetworkStart, so players who enter before the network object starts are
        // not seen.
        characterTrigger.onServerPlayerEnter += OnServerPlayerEnter;

        // Only animated on server and synced to client
        animator = GetComponent<Animator>();
        animator.enabled = networkObject.IsServer();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_LOOP_SOUND = networkObject.RegisterRPC(ClientLoopSound);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Stops immediately and releases on destroy so a looping instance is not left running.
        if (eventInstance.isValid())
        {
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            eventInstance.release();
        }
    }

    private void OnServerPlayerEnter(PlayerCharacter character)
    {
        PlayAnimation_Delay();
    }

    private void PlayAnimation_Delay()
    {
        if (bAnimationPlaying == false)
        {
            bAnimationPlaying = true;
            // The one-second wait comes before the trigger, so the swing starts a second after
            // someone steps on.
            StartCoroutine(Wait());
        }
    }

    private IEnumerator Wait()
    {
        yield return new WaitForSeconds(1.0f);
        PlayAnimation();
    }

    private void PlayAnimation()
    {
        if (animator)
        {
            animator.SetTrigger("tPlay");
        }

        bAnimationPlaying = true;
    }

    private void AnimationEvent_Finished()
    {
        // Called by an animation event at the end of the clip; clearing the flag first lets
        // PlayAnimation_Delay schedule the next swing while players still overlap, which is what
        // makes it repeat.
        bAnimationPlaying = false;

        // Check if players are still in range
        if (characterTrigger && characterTrigger.GetOverlappingPlayers().Count > 0)
        {
            PlayAnimation_Delay();
        }
    }

    private void AnimationEvent_PlaySound()
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        // A payload of true starts the loop on every receiver, and AnimationEvent_StopSound sends
        // false.
        networkObject.SendRPC(RPC_CLIENT_LOOP_SOUND, RPCRecievers.All, true);
    }

    private void AnimationEvent_StopSound()
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_LOOP_SOUND, RPCRecievers.All, false);
    }

    private void ClientLoopSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (reader.ReadBoolean())
        {
            // A start request is ignored while an instance is valid, and no instance is made
            // without soundTransform.
            if (!eventInstance.isValid() && soundTransform)
            {
                eventInstance = RuntimeManager.CreateInstance(loopSound);
                RuntimeManager.AttachInstanceToGameObject(eventInstance, soundTransform);
                eventInstance.start();
            }
        }
        else
        {
            if (eventInstance.isValid())
            {
                // Stops with a fade-out and releases the instance, then clearHandle makes isValid
                // false so the next start creates a fresh one.
                eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                eventInstance.release();
                eventInstance.clearHandle();
            }
        }
    }
}
