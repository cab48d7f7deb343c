/*
 * A network-synced lamp whose on/off state is set only on the server and mirrored to the other
 * peers by an RPC. SetLightOn applies the state locally on the server and then sends it out. On
 * the other peers, ClientSetLightOn runs the same SetLightOn_Internal, which swaps the material
 * and shows or hides the light.
 */
using HawkNetworking;
using UnityEngine;

public class LabLamp : HawkNetworkBehaviour
{
    [SerializeField]
    private MeshRenderer lightRenderer;
    [SerializeField]
    private Light light;

    [SerializeField]
    private Material lightMaterial_Unlit;
    [SerializeField]
    private Material lightMaterial_lit;

    private bool bOn;

    private byte RPC_CLIENT_SET_LIGHT_ON;
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_LIGHT_ON = networkObject.RegisterRPC(ClientSetLightOn);
    }

    private void ClientSetLightOn(HawkNetReader reader, HawkRPCInfo info)
    {
        SetLightOn_Internal(reader.ReadBoolean());
    }

    /// <summary>
    /// Calls made away from the server are ignored. Toggle flips the last applied state through
    /// this method, so it also acts only on the server.
    /// </summary>
    public void SetLightOn(bool bOn)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        SetLightOn_Internal(bOn);
        // Sent to the other peers only, because the server has already applied the state on the
        // line above.
        networkObject.SendRPC(RPC_CLIENT_SET_LIGHT_ON, true, RPCRecievers.OthersBuffered, bOn);
    }

    private void SetLightOn_Internal(bool bOn)
    {
        this.bOn = bOn;
        
        if (lightRenderer)
        {
            lightRenderer.sharedMaterial = bOn ? lightMaterial_lit : lightMaterial_Unlit;
        }
        if (light)
        {
            light.gameObject.SetActive(bOn);
        }
    }

    public void Toggle()
    {
        SetLightOn(!bOn);
    }
}
