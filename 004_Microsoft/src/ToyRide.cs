/*
 * A static ride that toggles between running and resting, with a 60-second limit on each run. The
 * server plays the crossfade animation and sends the new state in an RPC. Every peer then switches
 * transform sync, starts or stops the attached FMOD sound, and restarts the run timer, which calls
 * SetRideMoving(false) when it expires.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

public class ToyRide : StaticObject
{

    private const float PlayTime = 60.0f;

    [SerializeField]
    private Animation animation;

    [SerializeField]
    private AnimationClip runningClip;

    [SerializeField]
    private AnimationClip backToNormalClip;

    [SerializeField]
    [EventRef] private string rideSound = "event:/Objects/Objects_ArcadeRocket";

    private byte RPC_CLIENT_RIDE_STATE;

    private bool bIsMoving = false;

    private HawkTransformSync transformSync;

    private EventInstance rideSoundInstance;

    private Coroutine serverUpdateCoroutine;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {

        base.NetworkStart(networkObject);

        transformSync = GetComponent<HawkTransformSync>();
        // Sync stays off until the ride moves, and is switched off again when it stops.
        transformSync.SetSyncEnabled(false);

        RPC_CLIENT_RIDE_STATE = networkObject.RegisterRPC(ClientRideState);

    }

    private IEnumerator ServerUpdate()
    {
        
        yield return new WaitForSeconds(PlayTime);

        SetRideMoving(false);
        serverUpdateCoroutine = null;

    }

    public void Toggle()
    {
        SetRideMoving(!bIsMoving);
    }

    private void SetRideMoving(bool bIsMoving)
    {

        this.bIsMoving = bIsMoving;

        if (networkObject != null && networkObject.IsServer())
        {

            if (animation)
            {

                if (bIsMoving)
                {
                    
                    if (runningClip)
                        animation.CrossFade(runningClip.name, 0.1f);

                }
                else
                {
                    if (backToNormalClip)
                        animation.CrossFade(backToNormalClip.name, 0.1f);
                }

            }

            // Sent with OthersBuffered. A client receiving it runs SetRideMoving itself, where
            // this server block is skipped.
            networkObject.SendRPC(RPC_CLIENT_RIDE_STATE, true, RPCRecievers.OthersBuffered, bIsMoving);

        }

        // Any earlier timer is stopped, so a toggle restarts the 60 seconds rather than running
        // two timers. Starting at t = 0, then toggling off and on at t = 50, ends the run at t =
        // 110.
        if (serverUpdateCoroutine != null)
            StopCoroutine(serverUpdateCoroutine);

        transformSync.SetSyncEnabled(bIsMoving);

        if (bIsMoving)
        {

            // A valid instance is kept, so turning the ride on again while the sound runs does not
            // start a second one.
            if (rideSoundInstance.isValid() == false)
            {
                rideSoundInstance = RuntimeManager.CreateInstance(rideSound);
                if (rideSoundInstance.isValid())
                {
                    RuntimeManager.AttachInstanceToGameObject(rideSoundInstance, transform, GetComponent<Rigidbody>());
                    rideSoundInstance.start();
                }
            }

            serverUpdateCoroutine = StartCoroutine(ServerUpdate());

        } else
        {

            if (rideSoundInstance.isValid())
            {
                rideSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                rideSoundInstance.release();
                rideSoundInstance.clearHandle();
            }

        }
            
    }

    private void ClientRideState(HawkNetReader reader, HawkRPCInfo info)
    {
        SetRideMoving(reader.ReadBoolean());
    }

}
