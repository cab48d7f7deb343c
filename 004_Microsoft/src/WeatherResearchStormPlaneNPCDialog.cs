/*
 * Plays NPC dialogs chosen by string key. The server looks the key up and broadcasts the entry's
 * array position as a single byte. Each client then plays that entry on the PlayerNPCDialog found
 * in its parents. Because only the position travels over the network, npcDialogDatas must be in
 * the same order on every peer.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
internal class WeatherResearchStormPlaneNPCDialogData
{
    public string key;
    public NPCDialogScriptableObject npcDialog;
    [NonSerialized] 
    public byte indexInArray;
}

public class WeatherResearchStormPlaneNPCDialog : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_PLAY_DIALOG;
    [SerializeField]
    private WeatherResearchStormPlaneNPCDialogData[] npcDialogDatas;
    private Dictionary<string, WeatherResearchStormPlaneNPCDialogData> bakedNPCDialog;
    private PlayerNPCDialog npcDialog;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_DIALOG = networkObject.RegisterRPC(ClientPlayDialog, (RPCValidateMask)1);
    }
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        this.npcDialog = GetComponentInParent<PlayerNPCDialog>();
    }

    /// <summary>
    /// Built once, on first server use. Keys must be unique, since Dictionary.Add throws on a
    /// repeat, and positions past 255 wrap when cast to byte.
    /// </summary>
    private void BakeNPCDialog()
    {
        if (bakedNPCDialog != null)
        {
            return;
        }

        bakedNPCDialog = new Dictionary<string, WeatherResearchStormPlaneNPCDialogData>(npcDialogDatas.Length);
        for (int i = 0; i < npcDialogDatas.Length; i++)
        {
            npcDialogDatas[i].indexInArray = (byte)i;
            bakedNPCDialog.Add(npcDialogDatas[i].key, npcDialogDatas[i]);
        }
    }

    public void ServerPlayDialog(string key)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        BakeNPCDialog();

        // Unknown keys send nothing.
        if (bakedNPCDialog.TryGetValue(key, out WeatherResearchStormPlaneNPCDialogData storm) == true)
        {
            networkObject.SendRPC(RPC_CLIENT_PLAY_DIALOG, RPCRecievers.All, storm.indexInArray);
        }
    }

    private void ClientPlayDialog(HawkNetReader reader, HawkRPCInfo info)
    {
        byte id = reader.ReadByte();

        // An id outside the array, or a missing PlayerNPCDialog, does nothing.
        if(npcDialogDatas != null && npcDialogDatas.Length > 0 && id < npcDialogDatas.Length && npcDialog)
        {
            WeatherResearchStormPlaneNPCDialogData data = npcDialogDatas[id];
            if (data != null && data.npcDialog)
            {
                npcDialog.PlayDialog(data.npcDialog, NPCDialogType.Normal, false, this);
            }
        }
    }
}
