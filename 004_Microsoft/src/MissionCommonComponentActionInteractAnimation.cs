/*
 * Plays a cutscene made of a camera focus and a chain of animations when a player interacts,
 * provided every configured requirement is met. Without networking, the interaction plays it
 * directly. With networking, the interacting client asks the server, the server tells all clients
 * to play, and each client acts only on a request sent by the host. Each client then re-checks its
 * own requirements and plays the cutscene for the players in radius. At the end it applies the
 * completion variable setters.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class MissionCommonComponentActionInteractAnimation : ActionInteract, IHawkNetworkSubBehaviour
{
    /// <summary>
    /// The ids come from RegisterRPCs, and the SendRPC calls rely on it having run first.
    /// </summary>
    private byte RPC_CLIENT_REQUEST = 0;
    private byte RPC_SERVER_REQUEST = 0;

    [SerializeField] 
    private MissionCommonComponentRequirement[] requirements;
    [SerializeField] 
    private MissionCommonComponentAnimation[] animations;
    [SerializeField] 
    private CameraFocusTransition cameraFocus;
    [SerializeField] 
    private bool bAllowRespawning;
    [SerializeField] 
    private bool bAllowMovement;
    [SerializeField] 
    private MissionCommonVarSetter[] completedVarSetters;
    [SerializeField] 
    private PlayerControllersRadius cutsceneRadius;

    [SerializeField]
    private bool bIsNetworked = false;

    private HawkNetworkObject networkObject = null;

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_REQUEST = networkObject.RegisterRPC(ClientRequest);
        RPC_SERVER_REQUEST = networkObject.RegisterRPC(ServerRequest);
    }
    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }
    public void NetworkPost(HawkNetworkObject networkObject)
    {
    }

    protected override void OnInteract(PlayerController playerController)
    {
        // check requirements locally
        if(IsRequirementsMet())
        {
            if(!bIsNetworked)
            {
                PlayCutscene();
            }
            else
            {
                // The server relays to all clients, so the interacting player also plays through
                // ClientRequest rather than here.
                networkObject.SendRPC(RPC_SERVER_REQUEST, RPCRecievers.Server);
            }
        }
    }

    private void PlayCutscene()
    {
        // We only require local requirements, they will have to be forced at the required serverside scripts and forced to appear clientside.
        if (!IsRequirementsMet())
        {
            return;
        }
        // Nothing plays when requirements fail on this client or no player is in radius.
        List<PlayerController> playerControllers = cutsceneRadius.GetPlayerControllers(true);
        if(playerControllers.Count > 0)
        {
            StartCoroutine(Cutscene(playerControllers));
        }
    }

    /// <summary>
    /// Locks the players into the mission manager's cutscene and moves the camera, then plays each
    /// animation in order. Example: with three animations, the second starts only once the first
    /// reports it is no longer playing.
    /// </summary>
    private System.Collections.IEnumerator Cutscene(List<PlayerController> controllers)
    {
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, bAllowRespawning, bAllowMovement);

        if (cameraFocus)
        {
            yield return cameraFocus.SetToCamera(controllers, true);
        }

        if (animations != null)
        {
            for (int i = 0; i < animations.Length; ++i)
            {
                animations[i].PlayState();

                // The index is copied so the lambda that WaitUntil polls reads a fixed value
                // rather than the shared loop variable.
                int index = i;
                yield return new WaitUntil(() => { return animations[index].IsAnimationPlaying() == false; });
            }
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

        // The setters run only when at least one player took part.
        if (completedVarSetters != null && controllers.Count > 0)
        {
            // Lets apply the completed variable, we always need to do this even if its set to its current value,
            // as this will force a netvar to update in the future if clients get out of sync
            for (int i = 0; i < completedVarSetters.Length; ++i)
            {
                completedVarSetters[i].Apply(true);
            }
        }
    }

    private bool IsRequirementsMet()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                if(requirements[i].IsRequirementsMet() == false)
                {
                    return false;
                }
            }
        }
        return true;
    }

    private void ServerRequest(HawkNetReader reader, HawkRPCInfo info)
    {
        if(!bIsNetworked)
        {
            return;
        }
        // Lets tell everyone to play the cutscene
        networkObject.SendRPC(RPC_CLIENT_REQUEST, RPCRecievers.All);
    }

    private void ClientRequest(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only a call sent by the host triggers playback; calls from any other sender are ignored.
        if (!bIsNetworked || !info.sender.IsHost)
        {
            return;
        }
        PlayCutscene();
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (base.IsAvaliableToEnter(playerController) == false || IsRequirementsMet() == false)
        {
            return false;
        }
        // The action also stays unavailable while any animation is still playing, which blocks a
        // second interaction mid-cutscene.
        if (animations != null)
        {
            for (int i = 0; i < animations.Length; ++i)
            {
                if (animations[i].IsAnimationPlaying())
                {
                    return false;
                }
            }
        }
        return true;
    }
}
