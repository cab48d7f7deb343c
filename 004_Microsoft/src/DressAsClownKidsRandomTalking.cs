/*
 * Plays random kid hints and applause over the network. On the server, a loop sends a random hint
 * index whenever HintTime has passed since the last dialog, and ServerPlayApplause sends a random
 * applause index when called. Clients accept these only from the host, check the index against
 * their arrays, play the chosen entry, and record the time. Indexes travel as a byte, so each
 * array must stay within 256 entries for the cast to keep the index.
 */
using System;
using System.Collections;
using HawkNetworking;
using UnityEngine;

[Serializable]
public class DressAsClownKidsRandomTalkingData
{
    [SerializeField] private PlayerNPCDialog npcDialog;
    [SerializeField] private NPCDialogScriptableObject dialog;
    [SerializeField] private NPCDialogType dialogType = NPCDialogType.Normal;

    public void Play()
    {
        if (npcDialog && dialog)
        {
            // The third argument is true only for Interrupt dialogs.
            npcDialog.PlayDialog(dialog, dialogType, dialogType == NPCDialogType.Interrupt);
        }
    }
}

public class DressAsClownKidsRandomTalking : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_PLAY_HINT;
    private byte RPC_CLINET_PLAY_APPLAUSE;

    [SerializeField] private DressAsClownKidsRandomTalkingData[] hintsData;
    [SerializeField] private DressAsClownKidsRandomApplauseData[] applauseData;

    /// <summary>
    /// Holds the Time.time of the last played hint or applause. It starts at 0, so the first hint
    /// is due once Time.time reaches HintTime.
    /// </summary>
    private float timeSinceLastDialog;
    private const float HintTime = 13f;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_HINT = networkObject.RegisterRPC(ClientPlayHint);
        RPC_CLINET_PLAY_APPLAUSE = networkObject.RegisterRPC(ClientPlayApplause);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            StartCoroutine(ServerUpdate());
        }
    }

    private IEnumerator ServerUpdate()
    {
        while (true)
        {
            yield return null;

            // Example: with the last dialog at 20 s, the next hint is sent on the first frame at
            // or after 33 s.
            if (Time.time - timeSinceLastDialog >= HintTime)
            {
                ServerPlayHint();
            }
        }
    }

    public void ServerPlayHint()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (hintsData == null || hintsData.Length == 0)
        {
            return;
        }

        // Random.Range with an int maximum excludes it, so the index is always within the array.
        byte randomIndex = (byte)UnityEngine.Random.Range(0, hintsData.Length);
        networkObject.SendRPC(RPC_CLIENT_PLAY_HINT, RPCRecievers.All, randomIndex);
    }

    public void ServerPlayApplause()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (applauseData == null || applauseData.Length == 0)
        {
            return;
        }

        byte randomIndex = (byte)UnityEngine.Random.Range(0, applauseData.Length);
        networkObject.SendRPC(RPC_CLINET_PLAY_APPLAUSE, RPCRecievers.All, randomIndex);
    }

    private void ClientPlayHint(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only host-sent RPCs are played.
        if (!info.sender.IsHost)
        {
            return;
        }

        byte index = reader.ReadByte();

        // An index at or beyond the array length is ignored, and the timer is left unchanged.
        if (hintsData != null && hintsData.Length > index)
        {
            hintsData[index].Play();

            timeSinceLastDialog = Time.time;
        }
    }

    private void ClientPlayApplause(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        byte index = reader.ReadByte();

        if (applauseData != null && applauseData.Length > index)
        {
            applauseData[index].Play();

            // Applause also restarts the hint timer, so a hint waits a full HintTime after
            // applause.
            timeSinceLastDialog = Time.time;
        }
    }
}
