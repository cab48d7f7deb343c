/*
 * Plays a short camera and music cutscene for each player who walks into the platform room while
 * the steering wheel lies near its spot and the mission still needs it. Only the server handles
 * the trigger. It looks up every object carrying the wheel GUID, and if one lies within
 * wheelMaxCutsceneRadius of wheelSupposeTransform it sends the play RPC. Each client checks the
 * mission state and runs the cutscene once per player controller for the life of this object. All
 * cutscene coroutines share one sound instance.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class JellyManBasementMissionSteeringWheelPlatformCutscene : HawkNetworkBehaviour
{
    /// <summary>
    /// Assigned in RegisterRPCs; zero until then.
    /// </summary>
    private byte RPC_CLIENT_PLAY_CUTSCENE;

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField]
    private float wheelMaxCutsceneRadius = 5f;
    [SerializeField]
    private CameraFocusTransition wheelCamera;
    [SerializeField]
    private string wheelGUIDStr;
    [SerializeField]
    private Transform wheelSupposeTransform;
    [SerializeField]
    [EventRef]
    private string cutsceneSound = "event:/Music/Stings/JellyManBasement_EnterPlatformRoom_1";

    /// <summary>
    /// Shared by all running cutscenes: the first one creates it, and whichever finishes first
    /// stops it.
    /// </summary>
    private FMOD.Studio.EventInstance cutsceneInstance;
    /// <summary>
    /// Controllers that have seen the cutscene; it is never cleared, so each sees it at most once
    /// while this object exists.
    /// </summary>
    private List<PlayerController> playedControllers = new List<PlayerController>();

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_CUTSCENE = networkObject.RegisterRPC(ClientPlayCutscene);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        characterTrigger.onServerPlayerEnter += OnServerPlayerEnter;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Cuts the sting off at once if the object is destroyed mid-cutscene.
        if (cutsceneInstance.isValid())
        {
            cutsceneInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            cutsceneInstance.release();
        }
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        // An unparsable GUID string disables the cutscene entirely.
        if (System.Guid.TryParse(wheelGUIDStr, out System.Guid wheelGuid))
        {
            List<GUIDComponent> guidComponents = GUIDComponentManager.Instance.GetGUIDComponents(wheelGuid);
            if (guidComponents != null)
            {
                foreach (GUIDComponent guidComponent in guidComponents)
                {
                    if (guidComponent)
                    {
                        if (wheelSupposeTransform)
                        {
                            // Example: with the default 5 units, a wheel 4.9 units from the spot
                            // triggers it and one 5.1 units away does not.
                            if (Vector3.Distance(guidComponent.transform.position, wheelSupposeTransform.position) <= wheelMaxCutsceneRadius)
                            {
                                List<PlayerController> playerList = cutsceneRadius.GetPlayerControllers(false);
                                for (int i = 0; i < playerList.Count; i++)
                                {
                                    networkObject.SendRPC(RPC_CLIENT_PLAY_CUTSCENE, playerList, true);
                                }
                                // Stops after the first wheel found in range, so one entry sends
                                // at most one batch of RPCs.
                                break;
                            }
                        }
                    }
                }
            }
        }
    }

    private IEnumerator Cutscene(PlayerController playerController)
    {
        // The cutscene, camera and end call act on this one controller only.
        List<PlayerController> controllers = new List<PlayerController>() { playerController };
        WorldMissionManager.Instance.StartCutscene(this, controllers, false, false);

        // A sting already playing from another controller's cutscene is reused, not restarted.
        if (!cutsceneInstance.isValid())
        {
            cutsceneInstance = RuntimeManager.CreateInstance(cutsceneSound);
            cutsceneInstance.start();
        }

        if (wheelCamera)
        {
            // The camera takes only the controller in this coroutine.
            yield return wheelCamera.SetToCamera(controllers, true);
        }

        // The cutscene holds for three seconds after the camera transition before ending.
        yield return new WaitForSeconds(3f);

        if (cutsceneInstance.isValid())
        {
            cutsceneInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            cutsceneInstance.release();
            // Clearing the handle makes isValid false, so a later cutscene creates a new instance.
            cutsceneInstance.clearHandle();
        }

        WorldMissionManager.Instance.EndCutscene(this, controllers);
    }

    private void ClientPlayCutscene(HawkNetReader reader, HawkRPCInfo info)
    {
        // Clients re-check the mission state: the cutscene plays only while the car is built and
        // the wheel is not placed.
        WorldMissionWobblyIslandJellyManBasement mission = WorldMissionManager.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
        if (mission)
        {
            if (!mission.HasPlacedSteeringWheel())
            {
                if (mission.IsJellyCarBuilt())
                {
                    PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
                    if (playerController)
                    {
                        if (!playedControllers.Contains(playerController))
                        {
                            // A player already in another cutscene is skipped and not recorded, so
                            // a later entry can still play it.
                            if (!WorldMissionManager.Instance.IsPlayingCutscene(playerController))
                            {
                                playedControllers.Add(playerController);
                                StartCoroutine(Cutscene(playerController));
                            }
                        }
                    }
                }
            }
        }
    }

    private void OnDrawGizmosSelected()
    {
        if (wheelSupposeTransform)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(wheelSupposeTransform.position, wheelMaxCutsceneRadius);
        }
    }
}
