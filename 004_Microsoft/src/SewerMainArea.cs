/*
 * Plays a death sound on the client of a player character killed inside the main sewer area.
 * Characters overlapping or entering the assigned trigger get a kill hook, which is removed when
 * they exit. On a kill, the server sends an RPC to that character's owner, which plays
 * deathOneshot.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class SewerMainArea : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_PLAYER_KILLED;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAYER_KILLED = networkObject.RegisterRPC(ClientPlayerKilled, RPCValidateMask.Server);
    }
    
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // characterArea is a serialized reference, so it has to be assigned before NetworkStart;
        // players already inside are hooked here, and later ones through the events.
        foreach (PlayerCharacter x in characterArea.GetOverlappingPlayers())
        {
            if (x)
            {
                OnPlayerEnter(x);
            }
        }
        
        characterArea.onPlayerEnter += OnPlayerEnter;
        characterArea.onPlayerExit += OnPlayerExit;

    }

    private void OnPlayerEnter(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            playerCharacter.onPlayerCharacterKilled += OnPlayerCharacterKilled;
        }
    }

    private void OnPlayerExit(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            playerCharacter.onPlayerCharacterKilled -= OnPlayerCharacterKilled;
        }
    }

    /// <summary>
    /// Only the server sends, and only to the killed character's owner.
    /// </summary>
    private void OnPlayerCharacterKilled(PlayerCharacter playerCharacter)
    {
        if (networkObject == null) { return; }
        if (!networkObject.IsServer()) { return; }

        if (playerCharacter && playerCharacter.networkObject != null)
        {
            networkObject.SendRPC(RPC_CLIENT_PLAYER_KILLED, playerCharacter.networkObject.GetOwner());
        }
    }

    private void ClientPlayerKilled(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(deathOneshot))
        {
            RuntimeManager.PlayOneShot(deathOneshot);
        }
    }

    [SerializeField]
    private WobblyPlayerCharacterTrigger characterArea;
    [SerializeField, EventRef]
    private string deathOneshot;
}
