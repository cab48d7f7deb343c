/*
 * Shows exactly one object from a list at a time, chosen by index. The server changes the index
 * through NextGameObject, PreviousGameObject or SetGameObjectIndex, applies it locally and sends
 * it to all peers. Clients apply the received index, while the server ignores its own copy of the
 * RPC. Each applied change also plays changeSound if one is set.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PropGameObjectPicker : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_GAMEOBJECT_INDEX;

    [SerializeField]
    private GameObject[] gameObjects;

    [SerializeField, EventRef]
    private string changeSound;

    [SerializeField]
    private byte gameObjectIndex;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_GAMEOBJECT_INDEX = networkObject.RegisterRPC(ClientSetMeshIndex);
    }

    private void ClientSetMeshIndex(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        var gameObjectIndex = reader.ReadByte();
        SetGameObjectIndex_Internal(gameObjectIndex);
    }

    public void NextGameObject()
    {
        // Wraps forward: with 3 objects, index 2 becomes 3 and then 0.
        gameObjectIndex++;
        if (gameObjectIndex >= gameObjects.Length)
        {
            gameObjectIndex = 0;
        }
        SetGameObjectIndex(gameObjectIndex);
    }

    public void PreviousGameObject()
    {
        if (gameObjectIndex == 0)
        {
            // Wraps backward: index 0 goes to the last object.
            gameObjectIndex = (byte)(gameObjects.Length - 1);
        }
        else
        {
            gameObjectIndex--;
        }
        SetGameObjectIndex(gameObjectIndex);
    }

    public void SetGameObjectIndex(byte gameObjectIndex)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_GAMEOBJECT_INDEX, true, RPCRecievers.All, gameObjectIndex);
        SetGameObjectIndex_Internal(gameObjectIndex);
    }

    private void SetGameObjectIndex_Internal(byte gameObjectIndex)
    {
        if (!string.IsNullOrEmpty(changeSound))
        {
            RuntimeManager.PlayOneShot(changeSound, transform.position);
        }

        // An out-of-range index leaves the current active states as they are.
        if (gameObjectIndex >= 0 && gameObjectIndex < gameObjects.Length)
        {
            for (int i = 0; i < gameObjects.Length; i++)
            {
                gameObjects[i].SetActive(i == gameObjectIndex);
            }
        }
    }
}
