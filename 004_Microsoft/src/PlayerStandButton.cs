/*
 * Tracks which player, if any, is standing on a button. The server decides this from a trigger's
 * enter and exit events and replicates it. The server keeps a PlayerStandButtonInformation holding
 * a pressing flag and the presser's network ID. It sends that with a timestep over RPC and also
 * runs OnInformationUpdated locally. Clients accept only host messages that are not older than the
 * last one. OnInformationUpdated compares the new state with the previous snapshot. It fires
 * unpress for the old presser and press for the new one, swapping the on/off objects, playing
 * sounds and raising the events.
 */
using FMODUnity;
using HawkNetworking;
using System;
using UnityEngine;

public class PlayerStandButton : HawkNetworkBehaviour
{
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;

    [SerializeField]
    private GameObject standingOnGameObject;
    [SerializeField]
    private GameObject standingOffGameObject;

    [SerializeField, EventRef]
    private string pressedSound;
    [SerializeField, EventRef]
    private string unpressedSound;

    [SerializeField]
    private SoundRoomData soundRoom;

    /// <summary>
    /// Snapshot of the last applied state, used to detect changes. previousTimestep lets clients
    /// drop out-of-order updates.
    /// </summary>
    private bool bPreviousPressing = false;
    private uint previousPlayerCharacterNetworkid = 0;
    private ulong previousTimestep = 0;

    public delegate void PlayerStandButtonCallback(PlayerStandButton button, PlayerCharacter playerCharacter);
    public event PlayerStandButtonCallback onButtonPressed;
    public event PlayerStandButtonCallback onButtonUnpressed;

    private byte RPC_CLIENT_UPDATE_INFORMATION;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_UPDATE_INFORMATION = networkObject.RegisterRPC(ClientUpdateInformation);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // The handlers only publish through ServerUpdateInformation, which returns early anywhere
        // but the server.
        characterTrigger.onServerPlayerEnter += OnServerPlayerEnter;
        characterTrigger.onServerPlayerExit += OnServerPlayerExit;
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        // Only the first player in becomes the presser. Players entering while the button is held
        // are ignored until the presser leaves.
        if (!information.bPressing)
        {
            information.bPressing = true;
            information.playerCharacterNetworkid = playerCharacter.networkObject.GetNetworkID();
            ServerUpdateInformation();
        }
    }

    private void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        // Exits of players who are not the presser change nothing. Example: A presses and B
        // enters; when A leaves, B becomes the presser, so unpress fires for A and then press
        // fires for B.
        if (information.playerCharacterNetworkid == playerCharacter.networkObject.GetNetworkID())
        {
            var playersLeft = characterTrigger.GetOverlappingPlayers();

            // ID 0 stands for "no presser"; OnInformationUpdated and the serializer both rely on
            // it.
            if (playersLeft.Count <= 0)
            {
                information.bPressing = false;
                information.playerCharacterNetworkid = 0;
            }
            else
            {
                information.playerCharacterNetworkid = playersLeft[0].networkObject.GetNetworkID();
                information.bPressing = true;
            }

            ServerUpdateInformation();
        }
    }

    private void ServerUpdateInformation()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        // Writes the timestep before the information bytes; ClientUpdateInformation reads them in
        // that order.
        networkObject.SendRPC(RPC_CLIENT_UPDATE_INFORMATION, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), information.SerializeNonAlloc());
        // The server applies the change to itself straight away.
        OnInformationUpdated();
    }

    private void OnInformationUpdated()
    {
        //check if there is any change in the state of the button and trigger leave or enter event

        if (bPreviousPressing != information.bPressing ||
            previousPlayerCharacterNetworkid != information.playerCharacterNetworkid)
        {
            // A previous ID of 0 means nobody was pressing, so there is no unpress to raise.
            if (previousPlayerCharacterNetworkid != 0)
            {
                OnButtonUnpressed(GameInstance.Instance.GetPlayerCharacterByNetworkID(previousPlayerCharacterNetworkid));
            }

            if (information.bPressing)
            {
                OnButtonPressed(GameInstance.Instance.GetPlayerCharacterByNetworkID(information.playerCharacterNetworkid));
            }
        }

        // The snapshot is refreshed even when nothing changed, so a repeated identical update
        // fires no events.
        bPreviousPressing = information.bPressing;
        previousPlayerCharacterNetworkid = information.playerCharacterNetworkid;
    }

    private void OnButtonPressed(PlayerCharacter playerCharacter)
    {
        // Sounds are suppressed while the loading screen is up.
        if (!UnitySingleton<UILoadingCanvas>.Instance.IsShowingLoading())
        {
            if (!string.IsNullOrEmpty(pressedSound))
                WobblySoundRoomManager.PlayOneShot(soundRoom, pressedSound, transform.position);
        }

        if (standingOnGameObject)
            standingOnGameObject.SetActive(true);

        if (standingOffGameObject)
            standingOffGameObject.SetActive(false);

        onButtonPressed?.Invoke(this, playerCharacter); 
    }

    private void OnButtonUnpressed(PlayerCharacter playerCharacter)
    {
        // Guards against calls arriving after the component or its object has been destroyed.
        if (!this || !gameObject)
            return;

        // The canvas is queried only if its singleton already exists.
        if (UnitySingleton<UILoadingCanvas>.InstanceExists)
        {
            if (!UnitySingleton<UILoadingCanvas>.GetRawInstance().IsShowingLoading())
            {
                if (!string.IsNullOrEmpty(unpressedSound))
                    WobblySoundRoomManager.PlayOneShot(soundRoom, unpressedSound, transform.position);
            }
        }  

        if (standingOnGameObject)
            standingOnGameObject.SetActive(false);

        if (standingOffGameObject)
            standingOffGameObject.SetActive(true);

        onButtonUnpressed?.Invoke(this, playerCharacter);
    }

    private PlayerStandButtonInformation information = new PlayerStandButtonInformation();

    private void ClientUpdateInformation(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only updates sent by the host are applied.
        if (!info.sender.IsHost)
            return;

        ulong timestep = reader.ReadUInt64();
        // Strictly older timesteps are dropped and equal ones applied. With a last value of 120,
        // an update at 118 is ignored and one at 120 is applied again.
        if (previousTimestep > timestep)
            return;

        previousTimestep = timestep;

        information.Deserialize(reader.ReadBytesAndSize());
        OnInformationUpdated();
    }
}

/// <summary>
/// Wire format: a bool, then the uint presser ID only when the flag is true.
/// </summary>
internal class PlayerStandButtonInformation : IHawkMessage
{
    public bool bPressing = false;
    public uint playerCharacterNetworkid = 0;

    public void Deserialize(HawkNetReader reader)
    {
        bPressing = reader.ReadBoolean();

        // The ID is not sent while unpressed, so it is reset to 0 here.
        if (bPressing)
            playerCharacterNetworkid = reader.ReadUInt32();
        else
            playerCharacterNetworkid = 0;

    }

    public void Serialize(HawkNetWriter writer)
    {
        // The write order must match Deserialize.
        writer.Write(bPressing);
        if (bPressing)
            writer.Write(playerCharacterNetworkid);
    }
}
