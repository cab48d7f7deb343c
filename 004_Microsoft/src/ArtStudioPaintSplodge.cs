/*
 * Runs a networked paint splodge spawned where drips land. Awake sets the renderer's scale to zero
 * during play. The server colors the splodge with an RPC to all peers, and each peer tints its
 * renderer and footprint emitter with that color. The server can also destroy the object.
 */
using MarchingBytes;
using UnityEngine;
using UnityEngine.Rendering;

public class ArtStudioPaintSplodge : HawkNetworking.HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_COLOR;

    static int Shader_ColorID = Shader.PropertyToID("_Color");

    [SerializeField]
    private Renderer renderer;
    [SerializeField]
    private FootPrintCreator footPrint;

    private MaterialPropertyBlock propertyBlock;

    protected override void Awake()
    {
        base.Awake();
        if (Application.isPlaying)
        {
            renderer.transform.localScale = Vector3.zero;
        }
    }

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_COLOR = networkObject.RegisterRPC(ClientSetColor, HawkNetworking.RPCValidateMask.Server);
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    public void ServerSetColor(Color color)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        // Sent to all peers, including the server, so every copy gets the same tint.
        networkObject.SendRPC(RPC_CLIENT_SET_COLOR, true, HawkNetworking.RPCRecievers.All, color);
    }

    public void ServerDestroy()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        networkObject.Destroy();
    }

    private void ClientSetColor(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        Color color = reader.ReadColor();

        // The property block is created on the first color message and reused for later ones.
        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
        }

        if (footPrint)
        {
            footPrint.SetEmitterColorLocal(color);
        }

        propertyBlock.SetColor(Shader_ColorID, color);
        renderer.SetPropertyBlock(propertyBlock);
    }
}
