/*
 * Drives a robot arm whose Animator runs only on the server, raised or lowered through the
 * IWobblySetBool Set call. While the animation moves, a coroutine on the server makes a physics
 * Rigidbody follow the animated transform each fixed step. This lets the motion carry physics
 * objects. Animation-event methods start and stop that loop and broadcast the up and down sounds
 * to all clients. A looping idle sound follows the on/off state of the linked button sets: it is
 * started when they turn on and faded out when they turn off.
 */
using System.Collections;
using UnityEngine;
using HawkNetworking;
using FMOD.Studio;
using FMODUnity;

[RequireComponent(typeof(Animator))]
public class LabRobotArm : HawkNetworkBehaviour, IWobblySetBool
{
    private byte RPC_CLIENT_PLAY_UP_SOUND;
    private byte RPC_CLIENT_PLAY_DOWN_SOUND;

    [SerializeField]
    private Rigidbody physicsPlatform;

    /// <summary>
    /// The animated transform that physicsPlatform copies in SyncPhysics.
    /// </summary>
    [SerializeField]
    private Transform actualPlatform;

    [SerializeField]
    private Transform soundTransform;

    [SerializeField]
    private TouchButtonSet[] buttonSets;

    [SerializeField, EventRef]
    private string downSound = "event:/Objects/MountainBase/ScienceLab/Objects_RoboticArm_Down";

    [SerializeField, EventRef]
    private string upSound = "event:/Objects/MountainBase/ScienceLab/Objects_RoboticArm_Up";

    [SerializeField, EventRef]
    private string onIdleLoop = "event:/Objects/MountainBase/ScienceLab/Objects_RoboticArm_OnIdle_Loop";

    /// <summary>
    /// The last requested state. It is set only on the server and mirrored into the Animator's
    /// "bUp" parameter.
    /// </summary>
    private bool bUp;

    /// <summary>
    /// Non-null while the follow loop runs, which stops AnimationEvent_Start from starting a second
    /// loop.
    /// </summary>
    private Coroutine syncPhysicsCoroutine;

    private EventInstance onIdleLoopInstance;

    private Animator animator;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_UP_SOUND = networkObject.RegisterRPC(ClientPlayUpSound);
        RPC_CLIENT_PLAY_DOWN_SOUND = networkObject.RegisterRPC(ClientPlayDownSound);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        animator = GetComponent<Animator>();

        // Only the server animates. Clients see the platform move through whatever replicates its
        // transform and Rigidbody.
        animator.enabled = networkObject.IsServer();

        if (buttonSets.Length > 0)
        {
            // The idle loop starts from the first button set's current state, and every set's
            // later changes feed the same handler.
            OnButtonOnOffChanged(buttonSets[0].IsOn());
        }

        for (int i = 0; i < buttonSets.Length; i++)
        {
            buttonSets[i].onButtonOnOffChanged.AddListener(OnButtonOnOffChanged);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (onIdleLoopInstance.isValid())
        {
            // On destroy the loop stops immediately instead of fading, and the handle is released.
            onIdleLoopInstance.stop(STOP_MODE.IMMEDIATE);
            onIdleLoopInstance.release();
        }
    }

    private void OnButtonOnOffChanged(bool bOn)
    {
        if (bOn)
        {
            if (!onIdleLoopInstance.isValid() && soundTransform)
            {
                onIdleLoopInstance = RuntimeManager.CreateInstance(onIdleLoop);
                onIdleLoopInstance.set3DAttributes(RuntimeUtils.To3DAttributes(soundTransform.position));
                onIdleLoopInstance.start();
            }
        }
        else
        {
            if (onIdleLoopInstance.isValid())
            {
                onIdleLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
                onIdleLoopInstance.release();
                // Clearing the handle makes isValid false, so the next "on" creates a new instance
                // rather than reusing the released one.
                onIdleLoopInstance.clearHandle();
            }
        }
    }

    /// <summary>
    /// Server-only. A repeated value returns early, so the Animator parameter only changes on a
    /// real transition.
    /// </summary>
    public void Set(bool bValue)
    {
        if (networkObject == null ||
            !networkObject.IsServer())
        {
            return;
        }

        if (bValue == bUp)
        {
            return;
        }

        bUp = bValue;

        if (animator)
        {
            animator.SetBool("bUp", bUp);
        }
    }

    public void Toggle()
    {
        Set(!bUp);
    }

    private void AnimationEvent_Finished()
    {
        if (syncPhysicsCoroutine != null)
        {
            StopCoroutine(syncPhysicsCoroutine);
            syncPhysicsCoroutine = null;
        }
    }

    private void AnimationEvent_Start()
    {
        // Starts the follow loop only on the server and only if none is running;
        // AnimationEvent_Finished stops it and clears the reference.
        if (syncPhysicsCoroutine == null && networkObject != null && networkObject.IsServer())
        {
            syncPhysicsCoroutine = StartCoroutine(SyncPhysics());
        }
    }

    private void AnimationEvent_PlayUpSound()
    {
        if (networkObject == null ||
            !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_PLAY_UP_SOUND, RPCRecievers.All);
    }

    private void AnimationEvent_PlayDownSound()
    {
        if (networkObject == null ||
            !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_PLAY_DOWN_SOUND, RPCRecievers.All);
    }

    private IEnumerator SyncPhysics()
    {
        // A single WaitForFixedUpdate is reused for every step. If either platform reference is
        // missing, the coroutine ends at once, while syncPhysicsCoroutine stays set until
        // AnimationEvent_Finished.
        var fixedUpdate = new WaitForFixedUpdate();
        if (physicsPlatform && actualPlatform)
        {
            while (true)
            {
                yield return fixedUpdate;
                // MovePosition and MoveRotation move the body through the physics step, which is
                // why this loop yields to FixedUpdate instead of Update.
                physicsPlatform.MovePosition(actualPlatform.position);
                physicsPlatform.MoveRotation(actualPlatform.rotation);
            }
        }
    }

    private void ClientPlayDownSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (soundTransform)
        {
            RuntimeManager.PlayOneShot(downSound, soundTransform.position);
        }
    }

    private void ClientPlayUpSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (soundTransform)
        {
            RuntimeManager.PlayOneShot(upSound, soundTransform.position);
        }
    }
}
