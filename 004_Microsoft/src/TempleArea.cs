/*
 * Marks a temple area. Player entry and exit events, which come from the trigger on the server,
 * disable and restore each player's customs, keyed by this area. While a player is inside, their
 * death makes the server send a death-sound RPC to that player's owner, who plays it through FMOD.
 * Kill subscriptions still open when the object is destroyed are removed.
 */
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(WobblyPlayerCharacterTrigger))]
public class TempleArea : StaticObject
{
    private byte RPC_CLIENT_DEATH_SOUND;

    [SerializeField, EventRef]
    private string deathSound = "event:/UI/UI_Temple_Death";

    private WobblyPlayerCharacterTrigger characterTrigger;

    /// <summary>
    /// Players currently inside. The list is kept so OnDestroy can unsubscribe from their kill
    /// events.
    /// </summary>
    private List<PlayerCharacter> playerCharacters = new List<PlayerCharacter>();

    protected override void Awake()
    {
        base.Awake();

        characterTrigger = GetComponent<WobblyPlayerCharacterTrigger>();
        if (characterTrigger)
        {
            characterTrigger.onServerPlayerEnter += OnPlayerEnter;
            characterTrigger.onServerPlayerExit += OnPlayerExit;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_DEATH_SOUND = networkObject.RegisterRPC(ClientDeathSound);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        foreach (PlayerCharacter playerCharacter in playerCharacters)
        {
            if (playerCharacter)
                playerCharacter.onPlayerCharacterKilled -= OnServerPlayerKilled;
        }
    }

    private void OnPlayerEnter(PlayerCharacter playerCharacter)
    {
        playerCharacter.onPlayerCharacterKilled += OnServerPlayerKilled;

        CharacterCustomize customize = playerCharacter.GetPlayerCharacterCustomize();
        // The area passes itself as the key for disabling customs. The same key is used again on
        // exit to restore them.
        if (customize != null)
            customize.ServerSetAllowCustoms(this, false);

        playerCharacters.Add(playerCharacter);
    }

    private void OnPlayerExit(PlayerCharacter playerCharacter)
    {
        playerCharacter.onPlayerCharacterKilled -= OnServerPlayerKilled;

        CharacterCustomize customize = playerCharacter.GetPlayerCharacterCustomize();
        if (customize != null)
            customize.ServerSetAllowCustoms(this, true);

        playerCharacters.Remove(playerCharacter);
    }

    private void OnServerPlayerKilled(PlayerCharacter playerCharacter)
    {
        if (networkObject != null && networkObject.IsServer())
            networkObject.SendRPC(RPC_CLIENT_DEATH_SOUND, playerCharacter.networkObject.GetOwner());
    }

    private void ClientDeathSound(HawkNetReader reader, HawkRPCInfo info)
    {
        RuntimeManager.PlayOneShot(deathSound);
    }
}
