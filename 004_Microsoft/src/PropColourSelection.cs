/*
 * Extends PropColour so the server picks a random colour from a fixed palette and replicates the
 * chosen palette index rather than the colour. Index messages carry the network timestep, and a
 * peer only accepts a message newer than the last one it took. Replacement objects inherit the
 * current index instead of rolling a new one.
 */
using HawkNetworking;
using UnityEngine;

public class PropColourSelection : PropColour
{
    private byte RPC_CLIENT_SET_SELECTED_INDEX;

    [SerializeField]
    private Color[] colors;

    private byte selectedIndex;
    /// <summary>
    /// Timestep of the newest accepted index message; it starts at 0.
    /// </summary>
    private ulong selectedRPCTimestep;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            if (!bHasBeenReplaced)
            {
                if (networkObject.IsSceneNetworkObject())
                {
                    // Scene objects defer the pick through PerFrameManager.Run, and the callback
                    // checks that the component still exists before applying it.
                    PerFrameManager.Run(() =>
                    {
                        if (this && gameObject)
                        {
                            ServerApplyColor();
                        }
                    });
                }
                else
                {
                    ServerApplyColor();
                }
            }
        }
    }

    private void ServerApplyColor()
    {
        if (colors != null && colors.Length > 0 && !bHasBeenReplaced)
        {
            // Random.Range with integers excludes the upper bound, so a 4-colour palette yields 0
            // to 3.
            var randomIndex = (byte)Random.Range(0, colors.Length);
            // Applied locally without the base colour RPC; the index RPC below carries the choice
            // instead.
            SetPrimaryColour(colors[randomIndex], false);
            selectedIndex = randomIndex;
            networkObject.SendRPC(RPC_CLIENT_SET_SELECTED_INDEX, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), randomIndex);
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_SELECTED_INDEX = networkObject.RegisterRPC(ClientSetSelectedIndex);
    }

    protected override void OnReplacement(HawkNetworkObject replacementObject)
    {
        var networkBehaviour = replacementObject.GetNetworkBehaviour();
        if (networkBehaviour)
        {
            var propColour = networkBehaviour.GetComponent<PropColourSelection>();
            if (propColour)
            {
                // Stop the replacement object from setting its color to random
                // Only the host should ever make it random
                propColour.MarkHasBeenReplaced();

                // Carry the current pick over to the replacement locally
                propColour.selectedIndex = this.selectedIndex;
                if (colors != null && colors.Length > selectedIndex)
                {
                    propColour.SetPrimaryColour(colors[selectedIndex], false);
                }

                // Also notify the other clients of the result
                if (propColour.networkObject != null && propColour.networkObject.IsServer())
                {
                    propColour.networkObject.SendRPC(RPC_CLIENT_SET_SELECTED_INDEX, true, RPCRecievers.Others, HawkNetworkManager.DefaultInstance.GetTimestep(), this.selectedIndex);
                }
            }
        }
    }

    private void ClientSetSelectedIndex(HawkNetReader reader, HawkRPCInfo info)
    {
        var timestep = reader.ReadUInt64();
        // Rejects stale or repeated messages: after accepting timestep 10, a message with 10 or 9
        // is dropped.
        if (selectedRPCTimestep >= timestep)
        {
            return;
        }
        selectedRPCTimestep = timestep;
        selectedIndex = reader.ReadByte();
        // Indices outside the palette leave the colour unchanged.
        if (colors.Length > 0 && colors.Length > selectedIndex)
        {
            SetPrimaryColour(colors[selectedIndex], false);
        }
    }
}
