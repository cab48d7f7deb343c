/*
 * Teleports a player on the server to a TeleportExit found by GUID. A trigger entry or a direct
 * Enter call starts a coroutine that loads the named special scene and polls for the exit. Once
 * the exit is found, the coroutine sends an enter sound RPC to the player's owner and hands the
 * respawn to the exit. If no exit appears within 20 s, the gamemode respawns the player instead.
 * While the teleport is disabled, Enter only passes the player's current character to onSpawned.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using FMODUnity;

public class TeleportEnter : HawkNetworkSubBehaviour
{
    [SerializeField]
    private PlayerTriggerEvent playerTrigger;

    /// <summary>
    /// Parsed with Guid.Parse on every entry, so it must be a valid GUID string or the coroutine
    /// throws.
    /// </summary>
    [SerializeField]
    private string teleportExitGuidStr;

    /// <summary>
    /// When empty, no scene is loaded and the exit must already be present.
    /// </summary>
    [SerializeField]
    private string sceneName = "WobblyIsland_Special_Golf_Cave";

    [SerializeField, EventRef]
    private string enter2DSound = "event:/Objects/Objects_2D_GolfCave_Enter";

    /// <summary>
    /// Raised synchronously in Enter, before any waiting or loading.
    /// </summary>
    public event Action<PlayerController> onPreEnter;

    private TeleportExit teleportExit = null;

    private bool bDisabled;

    /// <summary>
    /// previousEnterTime and previousController debounce repeated trigger hits. Both are set in
    /// Enter.
    /// </summary>
    private float previousEnterTime;
    private PlayerController previousController;

    private byte RPC_CLIENT_PLAY_ENTER_SOUND;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        this.RPC_CLIENT_PLAY_ENTER_SOUND = networkObject.RegisterRPC(ClientPlayEnterSound);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(playerTrigger)
        {
            playerTrigger.onPlayerEntered.AddListener(OnPlayerEntered);
        }
    }

    private void OnPlayerEntered(PlayerCharacter playerCharacter)
    {
        if(!playerCharacter)
        {
            return;
        }

        // A second entry by the same controller within 0.1 s is dropped.
        if(Time.time - previousEnterTime < 0.1f 
            && previousController == playerCharacter.GetPlayerController())
        {
            return;
        }

        if(null == this.networkObject
            || !this.networkObject.IsServer())
        {
            return;
        }

        Enter(playerCharacter.GetPlayerController());
    }

    public void Enter(PlayerController controller, Action<PlayerCharacter> onSpawned = null, bool bOwnerFocus = true)
    {
        if(!controller)
        {
            return;
        }

        // While disabled, no teleport happens, but onSpawned still gets the existing character so
        // callers are not left waiting.
        if(bDisabled)
        {
            if(onSpawned != null)
            {
                onSpawned(controller.GetPlayerCharacter());
            }
            return;
        }

        // Copied to a local before the null check and the call.
        var onPreEnter = this.onPreEnter;
        if(onPreEnter != null)
        {
            onPreEnter(controller);
        }

        previousController = controller;
        previousEnterTime = Time.time;
        StartCoroutine(EnterCoroutine(controller, onSpawned, bOwnerFocus));
    }

    private IEnumerator EnterCoroutine(PlayerController controller, Action<PlayerCharacter> onSpawned = null, bool bOwnerFocus = true)
    {
        if (!controller)
        {
            yield break;
        }

        GUIDComponent exitComp = null;
        Guid exitGuid = Guid.Parse(this.teleportExitGuidStr);

        var startTime = Time.time;

        // Polls once per frame. LoadSpecialScene is called on every iteration until the exit is
        // found.
        while (!exitComp)
        {
            yield return null;

            if (!string.IsNullOrEmpty(sceneName))
            {
                if (WorldManager.Instance)
                {
                    WorldManager.GetRawInstance().LoadSpecialScene(sceneName);
                }
                else
                {
                    Debug.LogError("No " + typeof(WorldManager));
                    yield break;
                }
            }

            exitComp = GUIDComponentManager.Instance.GetFirstGUIDComponent(exitGuid);

            // After 20 s without an exit, the player is respawned through the gamemode with -1 and
            // the coroutine ends.
            if ((Time.time - startTime) >= 20.0f)
            {
                var gamemode = GameInstance.Instance.GetGamemode();
                if (gamemode && controller)
                {
                    gamemode.RespawnPlayerCharacter(controller, -1, onSpawned);
                }

                yield break;
            }
        }

        this.teleportExit = exitComp.GetComponent<TeleportExit>();
        // If the GUID object has no TeleportExit, no sound is sent and no respawn happens.
        if(teleportExit)
        {
            if(controller)
            {
                // Sent only to the owner of the controller, so only that player hears the 2D
                // sound.
                this.networkObject.SendRPC(RPC_CLIENT_PLAY_ENTER_SOUND, controller.networkObject.GetOwner());
            }
            teleportExit.Respawn(controller, onSpawned, bOwnerFocus);
        }
    }

    private void ClientPlayEnterSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if(!string.IsNullOrEmpty(enter2DSound))
        {
            RuntimeManager.PlayOneShot(enter2DSound);
        }
    }

    public void SetDisabled(bool bDisabled)
    {
        this.bDisabled = bDisabled;
    }

    public TeleportExit GetTeleportExit()
    {
        return teleportExit;
    }
}
