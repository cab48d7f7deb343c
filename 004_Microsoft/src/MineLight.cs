/*
 * Copies a Light's colour into the _Light shader property of one material slot every frame, scaled
 * by hdrValue. It writes through a MaterialPropertyBlock so the shared material asset is left
 * unchanged. The spooky state is sent from the server as a buffered RPC to all peers. Each peer
 * then sets the animator's bSpooky bool.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class MineLight : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_SPOOKY;

    [SerializeField]
    private MeshRenderer lightRenderer;
    [SerializeField]
    private Light light;
    [SerializeField]
    private float hdrValue = 1.0f;

    [SerializeField]
    private int materialIndex;

    Animator animator;

    MaterialPropertyBlock propertyBlock;

    /// <summary>
    /// The shader property id is looked up once and shared by every light.
    /// </summary>
    static int ShaderLightID = Shader.PropertyToID("_Light");

    protected override void Awake()
    {
        base.Awake();

        animator = GetComponent<Animator>();

        propertyBlock = new MaterialPropertyBlock();
    }

    void Update()
    {
        if (light)
        {
            // Runs every frame, whether or not the colour changed.
            SetMaterialLightColor(light.color);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_SPOOKY = networkObject.RegisterRPC(ClientSetSpooky);
    }
    public void SetSpooky(bool bSpooky)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            // AllBuffered includes the server, so its own animator updates through the same
            // ClientSetSpooky handler. The buffering also replays the state to peers that join
            // later.
            networkObject.SendRPC(RPC_CLIENT_SET_SPOOKY, true, RPCRecievers.AllBuffered, bSpooky);
        }
    }
    void SetSpooky_Internal(bool bSpooky)
    {
        if (animator)
        {
            animator.SetBool("bSpooky", bSpooky);
        }
    }
    void SetMaterialLightColor(Color color)
    {
        if (propertyBlock == null)
            return;

        // Unity's Color times float scales all four channels. White with hdrValue 2 becomes (2, 2,
        // 2, 2).
        propertyBlock.SetColor(ShaderLightID, color * hdrValue);
        if (lightRenderer)
            lightRenderer.SetPropertyBlock(propertyBlock, materialIndex);

    }
    void ClientSetSpooky(HawkNetReader reader, HawkRPCInfo info)
    {
        SetSpooky_Internal(reader.ReadBoolean());
    }
}
