/*
 * Keeps the set of player hands grabbing an object in step between server and clients. On the
 * server, the grab and release callbacks add or remove a (character network ID, left-hand flag)
 * entry in one shared GrabStatMessage, then schedule a single send for the next frame. Clients
 * accept only packets with a newer timestep, compare the received list with the previous one, and
 * replay the grabs and releases locally once each referenced PlayerCharacter exists. RegisterRPCs
 * must have run before any grab callback fires, because the callbacks use networkObject without a
 * null check.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GrabStatMessage : IHawkMessage
{
    /// <summary>
    /// One entry per grabbing hand; the server edits this list and clients overwrite it from each
    /// packet.
    /// </summary>
    public List<GrabStatPlayerMessage> charactersData = new List<GrabStatPlayerMessage>();
    public void Deserialize(HawkNetReader reader)
    {
        charactersData.Clear();
        // The count is a single byte, matching the single byte written by Serialize.
        byte size = reader.ReadByte();
        for(byte i = 0; i < size; i ++)
        {
            charactersData.Add(reader.ReadHawkMessage<GrabStatPlayerMessage>());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        // The count goes out as one byte, so the list sent on the wire is limited to what a byte
        // can count.
        byte size = (byte)charactersData.Count;
        writer.Write(size);
        for(byte i = 0; i < size; i ++)
        {
            writer.Write(charactersData[i]);
        }
    }
}
public class GrabStatSynced : GrabStat, IHawkNetworkSubBehaviour
{
    /// <summary>
    /// RPC id assigned in RegisterRPCs and used both to send the update and to clear its buffered
    /// copy.
    /// </summary>
    private byte RPC_CLIENT_UPDATE_PACKET;
    private HawkNetworkObject networkObject;
    private GrabStatMessage packet = new GrabStatMessage();
    /// <summary>
    /// Client-side map from an entry to a coroutine waiting for its character; it is created on the
    /// first packet a client accepts.
    /// </summary>
    private Dictionary<GrabStatPlayerMessage, Coroutine> waitingCoroutines;
    private Coroutine serverUpdatePacketCoroutine;
    /// <summary>
    /// Timestep of the newest packet applied on this client; packets at or below it are ignored.
    /// </summary>
    private ulong updatePacketTimestep;
    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
        RPC_CLIENT_UPDATE_PACKET = networkObject.RegisterRPC(ClientUpdatePacket, RPCValidateMask.Server);
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
       
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
        
    }

    public override void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnPlayerArmGrab(character, handJoint);
        // The server records the hand and broadcasts. On clients this callback is reached from
        // ClientUpdatePacket, and registering onDestroy lets a destroyed character's hands be
        // released locally.
        if (networkObject.IsServer())
        {
            if (character)
            {
                PlayerBody playerBody = character.GetPlayerBody();
                if (playerBody)
                {
                    // Any hand that is not the body's left hand is recorded as the right one.
                    bool bIsLeftHand = playerBody.GetLeftHand() == handJoint;
                    uint networkID = character.networkObject.GetNetworkID();
                    packet.charactersData.Add(
                        new GrabStatPlayerMessage(){
                        bLeftHand = bIsLeftHand,
                        characterNetworkid = networkID,
                        }
                    );
                }
            }
            // Scheduled even when the character or body was missing, so the next packet always
            // reflects the current list.
            ServerSendUpdatePacket();
        }
        else
        {
            // On a client, destroying the character will run OnClientCharacterDestroyed, which
            // releases its hands here.
            character.onDestroy.AddCallback(OnClientCharacterDestroyed);
        }
    }
    /// <summary>
    /// Static, so all instances share it; it only holds the previous list for the duration of one
    /// ClientUpdatePacket call.
    /// </summary>
    private static readonly List<GrabStatPlayerMessage> Cache = new List<GrabStatPlayerMessage>();
    public override void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnPlayerArmRelease(character, handJoint);
        if (networkObject.IsServer())
        {
            if (character)
            {
                PlayerBody playerBody = character.GetPlayerBody();
                if (playerBody)
                {
                    bool bIsLeftHand = playerBody.GetLeftHand() == handJoint;
                    uint networkID = character.networkObject.GetNetworkID();
                    // A freshly built entry is removed only if it compares equal to a stored one;
                    // List.Remove drops just the first match.
                    packet.charactersData.Remove(
                        new GrabStatPlayerMessage()
                        {
                            bLeftHand = bIsLeftHand,
                            characterNetworkid = networkID,
                        }
                    );
                }
            }
            
            ServerSendUpdatePacket();
        }
        else
        {
            // Undoes the AddCallback made when this hand grabbed on the client.
            character.onDestroy.RemoveCallback(OnClientCharacterDestroyed);
        }
    }
    /// <summary>
    /// Runs on clients when a tracked character is destroyed. It releases whichever of that
    /// character's hands GetGrabbingHands still lists, and each release also unregisters this
    /// callback.
    /// </summary>
    private void OnClientCharacterDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        if(networkBehaviour is PlayerCharacter playerCharacter)
        {
            if (playerCharacter)
            {
                PlayerBody playerBody = playerCharacter.GetPlayerBody();
                if (playerBody)
                {
                    List<RagdollHandJoint> grabbingHands = this.GetGrabbingHands();
                    

                    // Both hands are checked separately because one character can hold the object
                    // with both.
                    if (grabbingHands.Contains(playerBody.GetLeftHand()))
                    {
                        OnPlayerArmRelease(playerCharacter, playerBody.GetLeftHand());
                    }
                    if (grabbingHands.Contains(playerBody.GetRightHand()))
                    {
                        OnPlayerArmRelease(playerCharacter, playerBody.GetRightHand());
                    }
                }
            }
        }
    }
    private void ServerSendUpdatePacket()
    {
      
        // Restarting the coroutine merges changes made in the same frame: for example, a grab
        // followed by a release sends one packet carrying only the final list.
        if(serverUpdatePacketCoroutine != null)
        {
            StopCoroutine(serverUpdatePacketCoroutine);
        }

        // Coroutines cannot start on an inactive object, so while it is inactive the change waits
        // in packet until a later call sends it.
        if (gameObject.activeInHierarchy)
        {
            serverUpdatePacketCoroutine = StartCoroutine(ServerUpdateCoroutine());
        }
    }

    private IEnumerator ServerUpdateCoroutine()
    {
        // Waiting one frame lets further grabs or releases in this frame join the same packet.
        yield return null;
        if (packet.charactersData.Count == 0)
        {
            // With nobody holding the object, the buffered packet is dropped so late joiners do
            // not replay stale grabs, and the empty list is sent unbuffered to everyone.
            networkObject.ClearBuffered(RPC_CLIENT_UPDATE_PACKET);
            // The timestep is written before the list so clients can drop packets that arrive out
            // of order.
            networkObject.SendRPC(RPC_CLIENT_UPDATE_PACKET, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), packet.SerializeNonAlloc());
        }
        else
        {
            // The non-empty list is sent buffered, so players who join later receive the current
            // holders.
            networkObject.SendRPC(RPC_CLIENT_UPDATE_PACKET, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), packet.SerializeNonAlloc());
        }

        // Cleared so the next ServerSendUpdatePacket has no finished coroutine to stop.
        serverUpdatePacketCoroutine = null;
    }
    
    private void ClientUpdatePacket(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server owns the list and has already applied every change, so it ignores its own
        // broadcast.
        if (networkObject.IsServer())
        {
            return;
        }
        ulong timestep = reader.ReadUInt64();
        // Equal or older timesteps are dropped; for example, once 120 is applied, a late packet
        // stamped 118 changes nothing.
        if(updatePacketTimestep >= timestep)
        {
            return;
        }
        updatePacketTimestep = timestep;
        if(waitingCoroutines == null)
        {
            waitingCoroutines = new Dictionary<GrabStatPlayerMessage, Coroutine>();
        }

        //data comes in as a variable size byte[] so just grab it 
        Cache.Clear();
        // The previous list is copied before Deserialize replaces packet's contents, so the two
        // lists can be compared.
        Cache.AddRange(packet.charactersData);
        packet.Deserialize<GrabStatMessage>(reader.ReadBytesAndSize());


        foreach (GrabStatPlayerMessage message in packet.charactersData)
        {
            // An entry that is in the new list but not in the old one is a new grab.
            if (!Cache.Contains(message))
            {
                if(waitingCoroutines.ContainsKey(message))
                {
                    //if there is already a waiting coroutine for this message delete the old one and start a new one
                    StopCoroutine(waitingCoroutines[message]);
                    waitingCoroutines.Remove(message);
                }
                // Waits until the network object with this ID exists, then grabs with the recorded
                // hand.
                StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerCharacter>(message.characterNetworkid, 
                    (PlayerCharacter x) => {
                        if (x)
                        {
                            PlayerBody playerBody = x.GetPlayerBody();
                            if (playerBody)
                            {
                                //new grab!
                                if (message.bLeftHand)
                                {
                                    OnPlayerArmGrab(x, playerBody.GetLeftHand());
                                }
                                else
                                {
                                    OnPlayerArmGrab(x, playerBody.GetRightHand());
                                }
                            }
                        }
                        // The map entry is removed whether or not the grab could be applied.
                        waitingCoroutines.Remove(message);
                    }));

            }
        }

        //find players that let go of this object & remove it 
        foreach (GrabStatPlayerMessage message in Cache)
        {
            // An entry that is in the old list but missing from the new one is a release.
            if (!packet.charactersData.Contains(message))
            {
                //remove hand

                if (waitingCoroutines.ContainsKey(message))
                {
                    //if there is already a waiting coroutine for this message delete the old one and start a new one
                    StopCoroutine(waitingCoroutines[message]);
                    waitingCoroutines.Remove(message);
                }
                // Same wait as for grabs, so a release is applied once the character can be found.
                StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerCharacter>(message.characterNetworkid,
                    (PlayerCharacter x) => {
                        if (x)
                        {
                            PlayerBody playerBody = x.GetPlayerBody();
                            if (playerBody)
                            {
                                if (message.bLeftHand)
                                {
                                    OnPlayerArmRelease(x, playerBody.GetLeftHand());
                                }
                                else
                                {
                                    OnPlayerArmRelease(x, playerBody.GetRightHand());
                                }
                            }
                        }
                        waitingCoroutines.Remove(message);
                    }));
            }
        }


    }

    /// <summary>
    /// Returns the GameObject this sub-behaviour is attached to.
    /// </summary>
    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
