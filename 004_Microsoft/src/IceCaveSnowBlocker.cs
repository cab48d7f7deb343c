/*
 * Runs a one-time cave-in that opens a snow-blocked passage. ServerPlayCutscene on the server
 * sends the cutscene RPC to all peers. Each peer accepts it only from the host and runs
 * ChangingCoroutine. The coroutine flags a four-second changing window, respawns players inside
 * respawnTrigger (server only), and shakes local cameras. It then sends the buffered disable RPC,
 * which swaps the two object sets. While the flag is set, players who enter respawnTrigger are
 * also respawned.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class IceCaveSnowBlocker : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_CUTSCENE;
    private byte RPC_CLIENT_SET_SNOWBLOCKER_DISABLED;

    [SerializeField]
    private WobblyPlayerCharacterTrigger respawnTrigger;
    [SerializeField]
    private GameObject[] showWhenSnowBlockerInvisible;
    [SerializeField]
    private GameObject[] showWhenSnowBlockerVisible;
    [SerializeField]
    private BaseParticle[] playOnCutsceneOneshots;
    [SerializeField]
    private WobblyPlayerCharacterTrigger cutsceneTrigger;
    [SerializeField]
    private CameraShakeSettings shakeSettings;
    [SerializeField]
    [FMODUnity.EventRef]
    private string caveShakeSound = "event:/Objects/IceCave/Objects_2D_IceCave_Gong_CaveShake";

    /// <summary>
    /// True only while ChangingCoroutine is between its start and the end of its 4-second wait.
    /// OnServerRespawnTriggerPlayerEntered reads it.
    /// </summary>
    private bool bIsSnowBlockerChanging;
    private Coroutine cutsceneCoroutine;
    /// <summary>
    /// Set only on the server and never reset, so repeated gong hits cannot replay the cutscene.
    /// </summary>
    private bool bPlayedCutscene;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_CUTSCENE = networkObject.RegisterRPC(ClientCutscene);
        RPC_CLIENT_SET_SNOWBLOCKER_DISABLED = networkObject.RegisterRPC(ClientSetSnowBlockerDisabled);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        respawnTrigger.onServerPlayerEnter += OnServerRespawnTriggerPlayerEntered;
    }

    /// <summary>
    /// Covers players who walk into the trigger during the window. The sweep at the start of the
    /// coroutine covers those already standing inside.
    /// </summary>
    private void OnServerRespawnTriggerPlayerEntered(PlayerCharacter playerCharacter)
    {
        if (bIsSnowBlockerChanging && playerCharacter)
        {
            PlayerController playerController = playerCharacter.GetPlayerController();
            if (playerController)
            {
                playerController.ClientRequestRespawn(-1);
            }
        }
    }

    private IEnumerator ChangingCoroutine()
    {
        bIsSnowBlockerChanging = true;
        // Only the server forces respawns. Every peer runs the local shake, sound and particles
        // below.
        if (networkObject.IsServer())
        {
            foreach (PlayerCharacter overlappingPlayer in respawnTrigger.GetOverlappingPlayers())
            {
                PlayerController playerController = overlappingPlayer.GetPlayerController();
                if (playerController)
                {
                    playerController.ClientRequestRespawn(-1);
                }
            }
        }
        // Shake and sound reach only the local players inside cutsceneTrigger, so distant players
        // feel nothing.
        List<PlayerCharacter> localPlayers = cutsceneTrigger.GetOverlappingLocalPlayers();
        foreach (PlayerCharacter localPlayer in localPlayers)
        {
            PlayerController playerController = localPlayer.GetPlayerController();
            if (playerController)
            {
                playerController.ShakeCamera(shakeSettings);
            }
        }
        if (localPlayers.Count > 0 && !string.IsNullOrEmpty(caveShakeSound))
        {
            // Played at the world origin, and only when at least one local player is in
            // cutsceneTrigger.
            FMODUnity.RuntimeManager.PlayOneShot(caveShakeSound, default(Vector3));
        }
        if (playOnCutsceneOneshots != null)
        {
            foreach (BaseParticle particle in playOnCutsceneOneshots)
            {
                particle.Play();
            }
        }
        yield return new WaitForSeconds(4f);
        if (networkObject.IsServer())
        {
            // The end state uses AllBuffered, while the cutscene RPC uses plain All, so only the
            // disabled look is buffered, not the shake.
            networkObject.SendRPC(RPC_CLIENT_SET_SNOWBLOCKER_DISABLED, true, RPCRecievers.AllBuffered);
        }
        bIsSnowBlockerChanging = false;
    }

    public void ServerPlayCutscene()
    {
        // Calls made before the network object exists are ignored.
        if (networkObject == null)
        {
            return;
        }
        if (bPlayedCutscene)
        {
            return;
        }
        // On a client this does nothing, and bPlayedCutscene stays false there.
        if (networkObject.IsServer())
        {
            bPlayedCutscene = true;
            networkObject.SendRPC(RPC_CLIENT_CUTSCENE, RPCRecievers.All);
        }
    }

    private void ClientCutscene(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }
        // A second cutscene RPC restarts the sequence instead of running two coroutines at once.
        if (cutsceneCoroutine != null)
        {
            StopCoroutine(cutsceneCoroutine);
        }
        cutsceneCoroutine = StartCoroutine(ChangingCoroutine());
    }

    private void ClientSetSnowBlockerDisabled(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }
        // Shows the open-passage objects and hides the blocker objects, skipping null entries. No
        // code path reverses this.
        if (showWhenSnowBlockerInvisible != null)
        {
            for (int i = 0; i < showWhenSnowBlockerInvisible.Length; i++)
            {
                if (showWhenSnowBlockerInvisible[i])
                {
                    showWhenSnowBlockerInvisible[i].SetActive(true);
                }
            }
        }
        if (showWhenSnowBlockerVisible != null)
        {
            for (int i = 0; i < showWhenSnowBlockerVisible.Length; i++)
            {
                if (showWhenSnowBlockerVisible[i])
                {
                    showWhenSnowBlockerVisible[i].SetActive(false);
                }
            }
        }
    }
}
