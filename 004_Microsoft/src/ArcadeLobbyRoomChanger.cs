/*
 * Switches which of several lobby rooms is visible and keeps all peers in sync. The server steps
 * an index forward or back with wraparound and broadcasts it as a byte. Each peer's ClientSetRoom
 * shows the room at that index, hides the rest and stores the index, so the next step starts from
 * it.
 */
using System;
using HawkNetworking;
using UnityEngine;


[Serializable]
class ArcadeLobbyRoomChangerRoomData
{
    [SerializeField]
    GameObject roomInstance;

    [SerializeField]
    GameObject roomDisplay;

    /// <summary>
    /// Null references are skipped, so a room may have only an instance or only a display.
    /// </summary>
    public void SetVisible(bool bVisible)
    {
        if (roomInstance)
        {
            roomInstance.SetActive(bVisible);
        }
        
        if (roomDisplay)
        {
            roomDisplay.SetActive(bVisible);
        }
    }
}

public class ArcadeLobbyRoomChanger : HawkNetworkBehaviour
{
    byte RPC_CLIENT_SET_ROOM;
    
    [SerializeField]
    ArcadeLobbyRoomChangerRoomData[] roomDatas;

    int currentRoomIndex;
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_ROOM = networkObject.RegisterRPC(ClientSetRoom, RPCValidateMask.Server);
    }

    public void ServerNextRoom()
    {
        // Wraps past the end: with three rooms, index 2 becomes 3 and resets to 0.
        currentRoomIndex++;
        if (currentRoomIndex >= roomDatas.Length)
        {
            currentRoomIndex = 0;
        }
        
        ServerSetRoom((byte)currentRoomIndex);
    }

    public void ServerPreviousRoom()
    {
        currentRoomIndex--;
        // Wraps before the start: with three rooms, index 0 becomes -1 and is set to 2.
        if (currentRoomIndex < 0)
        {
            currentRoomIndex = (byte)(roomDatas.Length - 1);
        }
        
        ServerSetRoom((byte)currentRoomIndex);
    }

    void ServerSetRoom(byte currentRoomIndex)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_ROOM, true, RPCRecievers.All, currentRoomIndex);
    }

    void SetRoom(byte currentRoomIndex)
    {
        this.currentRoomIndex = currentRoomIndex;
        for (int i = 0; i < roomDatas.Length; i++)
        {
            // Exactly one room is shown when the index is in range; an index at or beyond the
            // array length hides them all.
            roomDatas[i].SetVisible(currentRoomIndex == i);
        }
    }

    void ClientSetRoom(HawkNetReader reader, HawkRPCInfo info)
    {
        byte roomIndex = reader.ReadByte();
        SetRoom(roomIndex);
    }
}
