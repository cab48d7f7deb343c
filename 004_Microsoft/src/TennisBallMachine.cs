/*
 * Fires tennis balls from a spawn point for a fixed time once Run is called on the server. Run
 * switches the button set and starts a coroutine that announces the machine as on. The coroutine
 * then spawns a ball through the limit spawner at a set interval, each with a random forward
 * speed. After turnOffTime it announces the machine as off, clears the buffered state and restores
 * the buttons. Clients respond to the on/off RPC by starting or ending a looping idle sound, and
 * to the fire RPC by playing a one-shot.
 */
using HawkNetworking;
using System;
using System.Collections;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

public class TennisBallMachine : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_PLAY_FIRE_SOUND;
    private byte RPC_CLIENT_SET_ON;

    [SerializeField]
    private GameObject tennisBallPrefab;

    [SerializeField]
    private Transform spawnTransform;

    [SerializeField]
    private DynamicObjectLimitSpawner limitSpawner;

    [SerializeField]
    private TouchButtonSet buttonSet;

    [SerializeField]
    private float forceMin = 10;

    [SerializeField]
    private float forceMax = 13;

    /// <summary>
    /// Used as the number of seconds between shots: with 2 and a turnOffTime of 10, a ball leaves
    /// about every 2 seconds, around five per run.
    /// </summary>
    [SerializeField]
    private float shootingPerSecond = 2;

    /// <summary>
    /// Length of one run in seconds, measured from the start of the coroutine.
    /// </summary>
    [SerializeField]
    private float turnOffTime = 10;

    [SerializeField, EventRef]
    private string fireSound;

    [SerializeField, EventRef]
    private string idleSound;

    /// <summary>
    /// Set while a run is active; Run ignores further calls until the end of the run sets it back
    /// to null.
    /// </summary>
    private Coroutine runningCoroutine = null;

    private EventInstance idleInstance;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_FIRE_SOUND = networkObject.RegisterRPC(ClientPlayFireSound);
        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (idleInstance.isValid())
        {
            idleInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            idleInstance.release();
        }
    }

    public void Run()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        if (runningCoroutine == null)
        {
            if (buttonSet)
            {
                // The button set is switched for the length of the run and switched back with true
                // once the run ends.
                buttonSet.SetOn(false, true, true);
            }
            runningCoroutine = StartCoroutine(RunningEnumerator());
        }
    }

    private IEnumerator RunningEnumerator()
    {
        if (!spawnTransform || !tennisBallPrefab || !limitSpawner)
        {
            yield break;
        }

        float shootTime = Time.time;
        float time = Time.time;

        // Tells all peers, as a buffered message, that the machine is on; the off message and
        // ClearBuffered below end that state.
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.AllBuffered, true);

        while (Time.time - time <= turnOffTime)
        {
            // Race condition on steam connections causes "ServerSpawn" to be iterated through
            // and they're otherwise extremely delayed.
            yield return null;

            // A ball fires once the interval has passed since the last shot, so the first ball
            // comes one interval after the start rather than at once.
            if ((Time.time - shootTime) >= shootingPerSecond)
            {
                shootTime = Time.time;
                limitSpawner.ServerSpawn(tennisBallPrefab, (dynamicObject) =>
                {
                    if (dynamicObject)
                    {
                        var rigidbody = dynamicObject.GetRigidbody();
                        if (rigidbody)
                        {
                            // Speed is random between forceMin and forceMax (10 to 13 with the
                            // defaults) along the spawn point's forward axis, and it sets the
                            // velocity directly.
                            rigidbody.velocity = spawnTransform.forward * UnityEngine.Random.Range(forceMin, forceMax);
                        }
                    }

                    // The fire sound is sent from the spawn callback, unreliably, to every peer
                    // including this one.
                    networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_FIRE_SOUND, RPCRecievers.All);
                }, spawnTransform.position, spawnTransform.rotation);
            }
        }

        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.AllBuffered, false);
        // With the off state sent, the buffered entries for this RPC are cleared.
        networkObject.ClearBuffered(RPC_CLIENT_SET_ON);
        runningCoroutine = null;

        if (buttonSet)
        {
            buttonSet.SetOn(true, true, true);
        }
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        if (reader.ReadBoolean())
        {
            if (!idleInstance.isValid())
            {
                // Only one idle instance exists, so repeated on messages do not stack sounds.
                idleInstance = RuntimeManager.CreateInstance(idleSound);
                idleInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                idleInstance.start();
            }
        }
        else if (idleInstance.isValid())
        {
            // Lets the idle event play past its cue, frees it once it stops and clears the handle,
            // so the next on message starts a new instance.
            idleInstance.triggerCue();
            idleInstance.release();
            idleInstance.clearHandle();
        }
    }

    private void ClientPlayFireSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(fireSound))
        {
            RuntimeManager.PlayOneShot(fireSound, transform.position);
        }
    }
}
