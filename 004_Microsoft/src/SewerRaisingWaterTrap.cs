/*
 * Moves a water surface from startTransform to endTransform along waterRiseCurve, stretching a
 * trigger collider and a death collider beneath it. It also plays the rising sound, music and
 * stings for local cameras. The server only sends RPCs; every peer, the server included, runs the
 * rise itself in ClientSetWaterMoving, timed from when the RPC arrives. SimulateWater sets the
 * height from elapsed time each frame and stops at the curve's last key, then stops particles and
 * fades the music five seconds later. Sound follows the cameras inside audioCameraTrigger. Music
 * lasts while one of those cameras has a living character, or while any camera is inside
 * dontStopMusicTrigger.
 */
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class SewerRaisingWaterTrap : HawkNetworkSubBehaviour, IProcessSceneChunkObjects
{
    //Params
    [SerializeField] [EventRef] private string risingWaterSound = "event:/Objects/Sewer/Objects_2D_Sewer_ParadiseTap_WaterRising";
    private byte RPC_CLIENT_SET_WATER_MOVING;
    private byte RPC_CLIENT_PLAY_STING;
    //Vars
    [SerializeField] private Transform startTransform;
    [SerializeField] private Transform endTransform;
    [SerializeField] private Transform colliderStartTransform;
    [SerializeField] private AnimationCurve waterRiseCurve;
    [SerializeField] private BoxCollider waterTriggerCollider;
    [SerializeField] private BoxCollider waterDeathCollider;
    private Coroutine simulateWaterCoroutine;
    private bool bWaterMoving;
    private EventInstance risingWaterInstance;
    [SerializeField] [EventRef] private string risingWaterMusic;
    [SerializeField] [EventRef] private string[] risingWaterStings;
    private EventInstance risingWaterMusicInstance;
    [SerializeField] private WobblyAudioCameraTrigger audioCameraTrigger;
    [SerializeField] private WobblyAudioCameraTrigger dontStopMusicTrigger;
    /// <summary>
    /// Cameras inside audioCameraTrigger when the rise began; only their players raise the music
    /// parameter at endTrigger.
    /// </summary>
    private HashSet<GameplayCamera> startedCameras;
    [SerializeField] private WobblyPlayerCharacterTrigger endTrigger;
    [SerializeField] private BaseParticle[] turnOffParticlesWhenFinished;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_WATER_MOVING = networkObject.RegisterRPC(ClientSetWaterMoving, RPCValidateMask.Server | RPCValidateMask.Owner);
        RPC_CLIENT_PLAY_STING = networkObject.RegisterRPC(ClientPlaySting, RPCValidateMask.Server | RPCValidateMask.Owner);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Places the water and colliders at the curve's time-zero value before any RPC arrives.
        SetWaterHeightValue(0.0f);
        // Fires for the local player only; reaching the end counts only if that player's camera
        // was in the snapshot taken at the start.
        endTrigger.onLocalPlayerEnter += x =>
        {
            if (startedCameras != null)
            {
                PlayerCharacter playerCharacter = x;
                if (playerCharacter && 
                    playerCharacter.GetGameplayCamera() && 
                    startedCameras.Contains(playerCharacter.GetGameplayCamera()))
                {
                    TriggerMusicParameter();
                }
            }
        };
    }

    private void OnDestroy()
    {
        // Immediate stop, so neither FMOD instance keeps playing after this object is gone.
        StopRisingSounds(STOP_MODE.IMMEDIATE);
    }

    public void ServerStartSimulateWater()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (gameObject.activeInHierarchy == false)
        {
            return;
        }
        // The last argument is the bool that ClientSetWaterMoving reads; true starts the rise from
        // the bottom on every peer.
        networkObject.SendRPC(RPC_CLIENT_SET_WATER_MOVING, true, RPCRecievers.All, true);
    }
    
    public void ServerResetSimulateWater()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (gameObject.activeInHierarchy == false)
        {
            return;
        }
        // A false payload puts the water back at height 0 on every peer and stops the rising
        // sound, but leaves the music running.
        networkObject.SendRPC(RPC_CLIENT_SET_WATER_MOVING, true, RPCRecievers.All, false);
    }

    public void ServerTriggerSting(int index)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        // The index is cast to byte, which wraps: 256 arrives as 0 and 257 as 1.
        networkObject.SendRPC(RPC_CLIENT_PLAY_STING, RPCRecievers.All, (byte)index);
    }
    

    private IEnumerator SimulateWater()
    {
        // Clears leftover sound and music, so a restarted rise begins fresh.
        StopRisingSounds(STOP_MODE.ALLOWFADEOUT, true);
        
        float time = Time.time;
        bool bFirstSet = false;
        startedCameras = new HashSet<GameplayCamera>(audioCameraTrigger.GetGameplayCameras());
        while (true)
        {
            yield return null;
            // Elapsed time counts from this coroutine's start, so each restart replays the curve
            // from its first key.
            float timeFrom = Time.time - time;
            SetWaterHeightValue(timeFrom);

            bool bContainsCameras = audioCameraTrigger.ContainsCameras();
            // Music survives while any camera in audioCameraTrigger belongs to a living character,
            // or while any camera is in dontStopMusicTrigger.
            bool bMusicSystem = HasCamerasAndAliveCharacters() || dontStopMusicTrigger.ContainsCameras();
            if (bContainsCameras)
            {
                // bFirstSet is false only on the first frame, so the music can start only if a
                // camera is inside then; the rising sound restarts whenever a camera comes back.
                StartUpdateRisingSounds(bFirstSet);
            }
            else
            {
                StopRisingSounds(STOP_MODE.ALLOWFADEOUT, bMusicSystem == false);
            }

            if (bMusicSystem == false)
            {
                if (risingWaterMusicInstance.isValid())
                {
                    risingWaterMusicInstance.stop(STOP_MODE.ALLOWFADEOUT);
                    risingWaterMusicInstance.release();
                    risingWaterMusicInstance.clearHandle();
                }
            }
            
            bFirstSet = true;
            // Ends once elapsed time reaches the last key, so a last key at 30 stops on the first
            // frame with timeFrom of 30 or more; the curve needs at least one key or this index
            // throws.
            if (timeFrom >= waterRiseCurve.keys[waterRiseCurve.keys.Length - 1].time)
            {
                break;
            }
        }

        // The music is kept here and given five more seconds before it fades.
        StopRisingSounds(STOP_MODE.ALLOWFADEOUT, false);
        if (turnOffParticlesWhenFinished != null)
        {
            foreach (BaseParticle baseParticle in turnOffParticlesWhenFinished)
            {
                if (baseParticle)
                {
                    baseParticle.Stop();
                }
            }
        }
        
        yield return new WaitForSeconds(5.0f);
        
        if (risingWaterMusicInstance.isValid())
        {
            risingWaterMusicInstance.stop(STOP_MODE.ALLOWFADEOUT);
            risingWaterMusicInstance.release();
            risingWaterMusicInstance.clearHandle();
        }
    }

    private void StartUpdateRisingSounds(bool bFirstSet)
    {
        if (risingWaterInstance.isValid() == false)
        {
            //Play rising water sounds locally
            if (string.IsNullOrEmpty(risingWaterSound) == false)
            {
                // Created once at the water object's position; later frames only move it as the
                // surface rises.
                risingWaterInstance = RuntimeManager.CreateInstance(risingWaterSound);
                risingWaterInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                risingWaterInstance.start();
            }
        }
        else
        {
            risingWaterInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
        }

        if (bFirstSet == false && 
            risingWaterMusicInstance.isValid() == false && 
            string.IsNullOrEmpty(risingWaterMusic) == false)
        {
            // Music is started at most once per rise; if it is stopped partway through, it is not
            // recreated until the next rise.
            risingWaterMusicInstance = RuntimeManager.CreateInstance(risingWaterMusic);
            risingWaterMusicInstance.start();
        }
    }
    
    private void TriggerMusicParameter()
    {
        if (audioCameraTrigger && risingWaterMusicInstance.isValid())
        {
            risingWaterMusicInstance.setParameterByName("Music_Generic_Controller", 1);
        }
    }

    /// <summary>
    /// release() followed by clearHandle() makes isValid() return false, which is how
    /// StartUpdateRisingSounds knows to create a fresh instance.
    /// </summary>
    private void StopRisingSounds(STOP_MODE stopMode, bool bTurnOffMusic = true)
    {
        if (risingWaterInstance.isValid())
        {
            risingWaterInstance.stop(stopMode);
            risingWaterInstance.release();
            risingWaterInstance.clearHandle();
        }

        if (bTurnOffMusic == true)
        {
            if (risingWaterMusicInstance.isValid())
            {
                risingWaterMusicInstance.stop(stopMode);
                risingWaterMusicInstance.release();
                risingWaterMusicInstance.clearHandle();
            }
        }
    }
    

    /// <summary>
    /// Example: start y=0, end y=10 and curve value 0.5 put the surface at y=5. With
    /// colliderStartTransform at y=-2, the trigger centre sits at y=1.5 with height 7, spanning -2
    /// to 5. The death collider has the same size 5 units lower, spanning -7 to 0.
    /// </summary>
    private void SetWaterHeightValue(float value)
    {
        float curveValue = waterRiseCurve.Evaluate(value);
        Vector3 lerpValue = Vector3.Lerp(startTransform.position, endTransform.position, curveValue);
        transform.position = lerpValue;
        
        //Set the collider so it is bound between colliderStartTransform and lerp based on position
        Vector3 midpointColliderPosition = Vector3.Lerp(colliderStartTransform.position,lerpValue, 0.5f);
        float height = lerpValue.y - colliderStartTransform.position.y;
        // A zero centre makes the box symmetric about its transform, so placing the transform at
        // the midpoint with size.y equal to the height makes it span from colliderStartTransform
        // to the surface.
        waterTriggerCollider.center = Vector3.zero;
        waterTriggerCollider.transform.position = midpointColliderPosition;
        Vector3 triggerSize = waterTriggerCollider.size;
        triggerSize.y = height;
        waterTriggerCollider.size = triggerSize;
        
        
        waterDeathCollider.center = Vector3.zero;
        waterDeathCollider.transform.position = midpointColliderPosition - Vector3.up * 5.0f;
        waterDeathCollider.size = triggerSize;
    }
    
    //Client Funcs
    private void ClientPlaySting(HawkNetReader reader, HawkRPCInfo info)
    {
        // Peers with no camera in audioCameraTrigger return before reading the index byte.
        if (!audioCameraTrigger)
        {
            return;
        }

        if (audioCameraTrigger.ContainsCameras() == false)
        {
            return;
        }
        
        byte index = reader.ReadByte();
        if (risingWaterStings.Length > 0)
        {
            // Out-of-range indices and empty entries play nothing.
            if (index >= 0 && index < risingWaterStings.Length)
            {
                //Check that it is not null or empty
                if (string.IsNullOrEmpty(risingWaterStings[index]) == false)
                {
                    RuntimeManager.PlayOneShot(risingWaterStings[index]);
                }
            }
        }
    }

    private void ClientSetWaterMoving(HawkNetReader reader, HawkRPCInfo info)
    {
        // Any running rise is stopped first, so a true payload restarts from elapsed time 0
        // instead of running two coroutines.
        bWaterMoving = reader.ReadBoolean();
        if (simulateWaterCoroutine != null)
        {
            StopCoroutine(simulateWaterCoroutine);
        }

        if (bWaterMoving)
        {
            simulateWaterCoroutine = StartCoroutine(SimulateWater());
        }
        else
        {
            SetWaterHeightValue(0.0f);
            StopRisingSounds(STOP_MODE.ALLOWFADEOUT, false);
        }
    }


    /// <summary>
    /// Returns true at the first camera whose controller has a character that exists and is not
    /// dead; cameras without a controller are skipped, and an empty trigger gives false.
    /// </summary>
    public bool HasCamerasAndAliveCharacters()
    {
        foreach (GameplayCamera gameplayCamera in audioCameraTrigger.GetGameplayCameras())
        {
            PlayerController controller = gameplayCamera.GetPlayerController();
            if (controller == false)
            {
                continue;
            }

            PlayerCharacter playerCharacter = controller.GetPlayerCharacter();
            if (playerCharacter && playerCharacter.IsDead() == false)
            {
                return true;
            }
        }

        return false;
    }
    
    public bool IsProcessSceneChunkObjectAllowed()
    {
        return false;
    }
}
