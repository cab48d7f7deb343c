/*
 * Gives a player character a footprint emitter when one of their feet leaves a trigger, and
 * mirrors that on the other peers. When the trigger reports an exit, the code finds the owning
 * PlayerCharacter and checks that the collider holds a RagdollFoot as a direct child. It then
 * sends the character's network ID by RPC to the other peers and applies the emitter locally. The
 * character is put on a cooldown list for two seconds so further exits in that window do nothing.
 * Receivers look the character up by ID and call the same ApplyFootSteps.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public class FootPrintCreator : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_APPLY_FOOTSTEPS;
    [SerializeField]
    private ColliderTriggerEvent colliderTrigger;
    [SerializeField]
    private FootPrintEmitterSettings emitterSettings;
    /// <summary>
    /// Static, so one two-second wait object is shared by every instance's cooldown coroutine.
    /// </summary>
    private static WaitForSeconds waitFor = new WaitForSeconds(2.0f);

    /// <summary>
    /// Characters that triggered within the last two seconds; several colliders leaving together
    /// cause only one RPC per character.
    /// </summary>
    private HashSet<PlayerCharacter> alreadySentCharacters = new HashSet<PlayerCharacter>();

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Registered with a server validate mask, so the handler is tied to the server as sender.
        RPC_CLIENT_APPLY_FOOTSTEPS = networkObject.RegisterRPC(ClientApplyFootsteps, RPCValidateMask.Server);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        colliderTrigger.onTriggerExit.AddListener(OnColliderTriggerExit);
    }


    private void OnColliderTriggerExit(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        PlayerCharacter playerCharacter = collider.GetComponentInParent<PlayerCharacter>();
        if (playerCharacter && !alreadySentCharacters.Contains(playerCharacter))
        {
            RagdollFoot ragdollFoot = collider.GetComponentInChildren<RagdollFoot>();
            // GetComponentInChildren also searches the collider's own object, so a RagdollFoot on
            // the collider itself fails the parent test and is ignored.
            if (!ragdollFoot || ragdollFoot.transform.parent != collider.transform)
            {
                return;
            }
            // Added before the RPC and the local apply, so a re-entrant exit in the same frame is
            // already filtered.
            alreadySentCharacters.Add(playerCharacter);
            networkObject.SendRPC(RPC_CLIENT_APPLY_FOOTSTEPS, RPCRecievers.Others, playerCharacter.networkObject.GetNetworkID());

            ApplyFootSteps(playerCharacter);

            StartCoroutine(RemoveFromAlreadyList(playerCharacter));
        }
    }

    private void ApplyFootSteps(PlayerCharacter playerCharacter)
    {
        // Adds the emitter on first use and reuses it later, so repeated footsteps only call
        // SetEmitter again with this creator's settings.
        PlayerCharacterFootPrintEmitter comp = playerCharacter.gameObject.GetOrAddComponent<PlayerCharacterFootPrintEmitter>();
        if (comp)
        {
            comp.SetEmitter(emitterSettings);
        }
    }

    private IEnumerator RemoveFromAlreadyList(PlayerCharacter playerCharacter)
    {
        yield return waitFor;
        alreadySentCharacters.Remove(playerCharacter);
    }

    private void ClientApplyFootsteps(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerCharacterNetID = reader.ReadUInt32();

        PlayerCharacter playerCharacter = GameInstance.Instance.GetPlayerCharacterByNetworkID(playerCharacterNetID);
        if (playerCharacter)
        {
            ApplyFootSteps(playerCharacter);
        }
    }

    /// <summary>
    /// Changes only the local settings object and sends nothing, so each peer must call this
    /// itself.
    /// </summary>
    public void SetEmitterColorLocal(Color color)
    {
        emitterSettings.color = color;
    }
}
