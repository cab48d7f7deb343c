/*
 * Shows one of several rubble models at a time to represent crush progress. The server picks the
 * index and replicates it as a byte to the other peers, which ignore it unless it comes from the
 * host.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionRecycleMachineCrusher_Rubble : HawkNetworkSubBehaviour
{
    [SerializeField]
    private GameObject[] rubbleGameObjects;

    private int currentRubble;

    private byte RPC_CLIENT_SET_RUBBLE;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_RUBBLE = networkObject.RegisterRPC(ClientSetRubble);
    }

    /// <summary>
    /// Advances one stage and reports completion once the last stage is reached. With four models,
    /// three smashes from 0 give 1, 2 and 3, and only the third returns true.
    /// </summary>
    public bool Smash()
    {
        if (currentRubble >= rubbleGameObjects.Length)
        {
            return true;
        }
        ShowRubble(++currentRubble);
        return currentRubble >= rubbleGameObjects.Length - 1;
    }

    public void ResetRubble()
    {
        ShowRubble(0);
    }

    private void ShowRubble(int rubble)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_RUBBLE, true, RPCRecievers.Others, (byte)rubble);
        ShowRubble_Internal(rubble);
    }

    private void ShowRubble_Internal(int rubble)
    {
        if (rubble < 0 || rubble >= rubbleGameObjects.Length)
        {
            return;
        }

        currentRubble = rubble;
        for (int i = 0; i < rubbleGameObjects.Length; i++)
        {
            rubbleGameObjects[i].SetActive(rubble == i);
        }
    }

    private void ClientSetRubble(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        byte rubble = reader.ReadByte();
        ShowRubble_Internal(rubble);
    }

    /// <summary>
    /// With four models, stages 1, 2 and 3 give progress 1/3, 2/3 and 1.
    /// </summary>
    public float GetSmashProgress()
    {
        return (float)currentRubble / (float)(rubbleGameObjects.Length - 1);
    }
}
