/*
 * Drives the sound of a rolling boulder and relays its land and splash sounds over the network. An
 * Animator that runs only on the server moves the boulder. Public methods pause it at its start,
 * resume it, destroy it at the end of the track, or fire the land and splash RPCs, and the network
 * actions among them act only on the server. Each physics step samples the boulder's position at
 * most once per 0.1 seconds. While it moves, a looping roll sound is started and fed the distance
 * moved and the boulder's height relative to a camera, and once it stops the sound is stopped and
 * released.
 */
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;
using FMOD.Studio;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class PuzzleTempleBallTrack : HawkNetworkBehaviour
{
    /// <summary>
    /// Minimum seconds between roll-sound samples. FixedUpdate calls in every physics step, so the
    /// sound parameters change at most about ten times a second.
    /// </summary>
    private const float UpdateIntervel = 0.1f;

    //In the editor:
    [SerializeField]
    private Rigidbody bolderRigidbody = null;
    [SerializeField, FMODUnity.EventRef]
    private string landSound = "event:/Objects/Temple/Objects_Boulder_Land";
    [SerializeField, FMODUnity.EventRef]
    private string ballSound = "event:/Objects/Temple/Objects_Boulder_Roll";
    [SerializeField, FMODUnity.EventRef]
    private string splashSound = "event:/Impacts/Impacts_BoulderSplash";
    [SerializeField]
    private SoundRoom soundRoom = SoundRoom.Temple_BoulderRun;
    [SerializeField]
    private SoundRoom soundRoom_Splash = SoundRoom.Temple_BoulderRun;
    [SerializeField]
    private float soundRoomFade = 3;

    //Runtime:

    //Rpcs
    private byte RPC_CLIENT_PLAY_LANDED;
    /// <summary>
    /// Both RPC ids are assigned in RegisterRPCs, and PlayLand and PlaySplash need them to send.
    /// </summary>
    private byte RPC_CLIENT_PLAY_SPLASH;
    //Components
    private Animator animator;
    //Boulder
    private bool bPauseAtStart;
    /// <summary>
    /// Boulder position at the last sample; the distance from it gives the roll speed.
    /// </summary>
    private Vector3 previousPosition = Vector3.zero;
    /// <summary>
    /// Roll loop handle. It is invalid while the boulder is still and valid from the first moving
    /// sample until the boulder stops or this object is destroyed.
    /// </summary>
    private EventInstance soundInstance;
    //Sound
    private float time = 0.0f;

    protected override void Awake()
    {
        base.Awake();

        animator = GetComponent<Animator>();
        if (animator)
        {
            //disable the animator by default 
            animator.enabled = false;
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // On clients the animator stays off, so only the server's animator drives the track.
        if (animator)
        {
            //only server can update the animator
            animator.enabled = networkObject.IsServer();
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // A roll loop still held here is stopped and handed back to the sound room manager,
        // otherwise the FMOD instance would keep playing after the boulder is gone.
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_LANDED = networkObject.RegisterRPC(ClientPlayLanded);
        RPC_CLIENT_PLAY_SPLASH = networkObject.RegisterRPC(ClientPlaySplash);
    }

    private void FixedUpdate()
    {
        UpdateBallSound();
    }

    private void UpdateBallSound()
    {
        if (!bolderRigidbody)
        {
            return;
        }

        // time holds the last sample time and starts at 0. With Time.time at 3.25 and time at 3.2
        // the step is skipped; at 3.3 it runs.
        if (Time.time - time < UpdateIntervel)
        {
            //not time to update yet
            return;
        }

        //time
        time = Time.time;

        //track delta position
        Vector3 currentPosition = bolderRigidbody.position;
        // Speed is the distance since the last sample, not a rate per second: moving 0.5 units in
        // one 0.1 s interval gives 0.5.
        Vector3 delta = currentPosition - previousPosition;
        previousPosition = currentPosition;

        //get speed
        float speed = delta.magnitude;

        // Below 0.01 units per sample the boulder counts as stopped, and the loop is released in
        // the else branch.
        if (speed >= 0.01f)
        {
            //init instance
            if (!soundInstance.isValid())
            {
                // Created on the first moving sample. If creation fails, the handle stays invalid
                // and the next sample tries again.
                soundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, ballSound, soundRoomFade);
                if (soundInstance.isValid())
                {
                    // Attaching with the rigidbody makes the 3D position and velocity of the sound
                    // follow the boulder as it rolls.
                    RuntimeManager.AttachInstanceToGameObject(soundInstance, bolderRigidbody.transform, bolderRigidbody);
                    soundInstance.start();
                }
            }

            //update sound
            if (soundInstance.isValid())
            {
                //move
                soundInstance.setParameterByName("RollingSpeed", speed);

                //track elevation angle
                List<GameplayCamera> cameras = UnitySingleton<GameplayCameraManager>.Instance.GetCameras();
                // ElevationAngle is the signed vertical offset of the boulder from a camera in
                // world units, taken from the camera whose offset is smallest in size. With the
                // ball at y 10 and cameras at y 4 and 12, the offsets are 6 and -2, so -2 is sent.
                // With no cameras the parameter keeps its last value.
                if (cameras.Count > 0)
                {
                    float elevationAngle = CalculateElevationAngle(cameras[0]);
                    for (int i = 1; i < cameras.Count; ++i)
                    {
                        float nextElevationAngle = CalculateElevationAngle(cameras[i]);

                        if (Mathf.Abs(elevationAngle) > Mathf.Abs(nextElevationAngle))
                        {
                            elevationAngle = nextElevationAngle;
                        }
                    }

                    soundInstance.setParameterByName("ElevationAngle", elevationAngle);
                }

            }
        }
        else if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
            // Clearing the handle makes isValid false, so the next moving sample creates a fresh
            // instance instead of touching the released one.
            soundInstance.clearHandle();
        }
    }

    private float CalculateElevationAngle(GameplayCamera gameplayCamera)
    {
        return (bolderRigidbody.transform.position.y - gameplayCamera.transform.position.y);
    }

    /// <summary>
    /// Only the server destroys the network object; on clients this does nothing.
    /// </summary>
    public void OnReachedEnd()
    {
        if(networkObject != null && networkObject.IsServer())
        {
            //destroy the ball
            networkObject.Destroy();
        }
    }

    /// <summary>
    /// Stops the animator at the start point only if PauseBallAtStart was called first; ResumeBall
    /// turns it back on.
    /// </summary>
    public void OnReachedStart()
    {
        //pause at start
        if (bPauseAtStart)
        {
            animator.enabled = false;
        }
    }

    public void PauseBallAtStart()
    {
        bPauseAtStart = true;
    }

    public void ResumeBall()
    {
        bPauseAtStart = false;

        // Turns motion back on only on the server, as NetworkStart does. Before the network object
        // exists, the animator stays off.
        if (animator)
        {
            //only server can update the animator
            animator.enabled = networkObject != null && networkObject.IsServer();
        }
    }

    /// <summary>
    /// The RPC goes to All, so the server also plays the land sound, through ClientPlayLanded.
    /// </summary>
    public void PlayLand()
    {
        if(networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_PLAY_LANDED, RPCRecievers.All);
        }
    }

    public void PlaySplash()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_PLAY_SPLASH, RPCRecievers.All);
        }
    }

    #region RPC 

    /// <summary>
    /// Runs on every peer. Without a boulder rigidbody, no sound plays.
    /// </summary>
    private void ClientPlayLanded(HawkNetReader reader, HawkRPCInfo info)
    {
        if (bolderRigidbody)
        {
            //play boulder land sound attached to position
            WobblySoundRoomManager.PlayOneShotAttached(soundRoom, landSound, bolderRigidbody.gameObject);
        }
    }

    /// <summary>
    /// Unlike the land sound, which stays attached, the splash plays in its own sound room at a
    /// fixed point: the boulder's position when the RPC arrives.
    /// </summary>
    private void ClientPlaySplash(HawkNetReader reader, HawkRPCInfo info)
    {
        if (bolderRigidbody)
        {
            //play boulder splash
            WobblySoundRoomManager.PlayOneShot(soundRoom_Splash, splashSound, bolderRigidbody.transform.position);
        }
    }

    #endregion

}
