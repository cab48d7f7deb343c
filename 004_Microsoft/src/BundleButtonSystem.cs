/*
 * Counts presses of the buttons whose GUIDs are listed in buttonGuids and completes once all of
 * them have been pressed. Completion runs only on the server. The server invokes onSystemComplete
 * itself and sends a buffered RPC, so other peers, including players who join later, invoke it
 * too.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class BundleButtonSystem : HawkNetworkBehaviour
{
    public Action<BundleButtonSystem> onSystemComplete;

    private byte RPC_CLIENT_ON_COMPLETE;

    [SerializeField]
    private string[] buttonGuids;
    private List<Guid> pressedButtons = new List<Guid>();

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ON_COMPLETE = networkObject.RegisterRPC(ClientOnComplete);
    }
    public bool ButtonPressed(Guid buttonGUID)
    {
        // A press of a button already pressed, or of a GUID not in the list, changes nothing.
        if (!IsButtonPressed(buttonGUID))
        {
            // Matches against Guid.ToString(), the lowercase hyphenated form, so configured
            // strings must be written the same way.
            string stringToFind = buttonGUID.ToString();
            bool bFound = false;
            for(int i=0; i<buttonGuids.Length; ++i)
            {
                if(buttonGuids[i]==stringToFind)
                {
                    bFound = true;
                    break;
                }
            }
            if (bFound)
            {
                pressedButtons.Add(buttonGUID);
                if (buttonGuids.Length == pressedButtons.Count)
                {
                    OnComplete();
                }
            }
        }
        return false;
    }
    private void OnComplete()
    {
        // A call on a client stops here; clients complete through ClientOnComplete.
        if (networkObject == null || !networkObject.IsServer()) return;
        OnComplete_Internal();
        networkObject.SendRPC(RPC_CLIENT_ON_COMPLETE, true, RPCRecievers.OthersBuffered);
    }
    private void OnComplete_Internal()
    {
        onSystemComplete?.Invoke(this);
    }
    private void ClientOnComplete(HawkNetReader reader, HawkRPCInfo info)
    {
        if(networkObject.IsServer())
        {
            return;
        }
        OnComplete_Internal();
    }
    public bool IsButtonPressed(Guid buttonGUID)
    {
        return pressedButtons.Contains(buttonGUID);
    }
}
