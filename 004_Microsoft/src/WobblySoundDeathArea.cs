/*
 * Plays a 2D death one-shot on the client that owns a player character killed inside a trigger
 * area. On the server, NetworkStart hooks each player's killed event: first for players already
 * overlapping the area, then for later arrivals through the area's enter event, and the exit event
 * unhooks it. A kill sends an RPC to that character's owner alone, which plays the configured
 * event without passing a position.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class WobblySoundDeathArea : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_PLAY_DEATH_SOUND;

    [SerializeField] protected WobblyPlayerCharacterTriggerBase area;

    [SerializeField][EventRef] private string death2DSoundOneshot;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_DEATH_SOUND =
            networkObject.RegisterRPC(ClientPlayDeathSound, RPCValidateMask.None);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only the server tracks players and their kills; clients just receive the RPC.
        if (networkObject.IsServer())
        {
            foreach (PlayerCharacter overlappingPlayer in area.GetOverlappingPlayers())
                OnServerPlayerEnter(overlappingPlayer);

            area.onServerPlayerEnter += OnServerPlayerEnter;
            area.onServerPlayerExit += OnServerPlayerExit;
        }
    }

    protected virtual void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        playerCharacter.onPlayerCharacterKilled += OnServerPlayerCharacterKilled;
    }

    protected virtual void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        // The character may already be destroyed when it leaves, and then the unsubscribe is
        // skipped.
        if (playerCharacter)
            playerCharacter.onPlayerCharacterKilled -= OnServerPlayerCharacterKilled;
    }

    protected virtual void OnServerPlayerCharacterKilled(PlayerCharacter character)
    {
        if (character && networkObject.IsServer())
            networkObject.SendRPC(RPC_CLIENT_PLAY_DEATH_SOUND, character.networkObject.GetOwner());
    }

    private void ClientPlayDeathSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(death2DSoundOneshot))
            RuntimeManager.PlayOneShot(death2DSoundOneshot);
    }
}
