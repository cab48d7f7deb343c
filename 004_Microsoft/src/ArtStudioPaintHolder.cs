/*
 * Runs a networked paint pot. On the server, each tube's paint-out event either gives an empty pot
 * the tube's color or turns the current color into a mixed one through the mix table. Each fill
 * raises timesFilled up to the last key time of scaleCurve, applies it locally, and sends a
 * buffered RPC to the other peers, which drop older timesteps. Every peer animates the pot's scale
 * and tint. Brushes dipped in take the pot's color, brushes and feet cause rate-limited splashes,
 * and water resets the pot.
 */
using System.Collections;
using System;
using UnityEngine;
using MarchingBytes;

[Serializable]
public class ArtStudioPaintHolderMixData
{
    [SerializeField]
    private ColorScriptableObject colorA;
    [SerializeField]
    private ColorScriptableObject colorB;

    [SerializeField]
    private ColorScriptableObject colorMixed;

    /// <summary>
    /// Matches a pair in either order. With an entry (red, blue), both (red, blue) and (blue, red)
    /// match, (red, red) is rejected by the third check, and (red, green) fails. The result is true
    /// only when the mixed color asset is set.
    /// </summary>
    public bool IsMix(ColorScriptableObject colorA, ColorScriptableObject colorB, out ColorScriptableObject colorMixed)
    {
        colorMixed = null;
        if(this.colorA != colorA && this.colorB != colorA)
        {
            return false;
        }
        if (this.colorB != colorB && this.colorA != colorB)
        {
            return false;
        }

        if(this.colorA != this.colorB && colorA == colorB)
        {
            return false;
        }

        colorMixed = this.colorMixed;

        return colorMixed;
    }
}
public class ArtStudioPaintHolder : HawkNetworking.HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_FILL;
    private byte RPC_CLIENT_SPLASH;

    [SerializeField]
    private MeshRenderer meshRenderer;
    [SerializeField]
    private AnimationCurve scaleCurve;
    [SerializeField]
    private ArtStudioPaintTube[] paintTubes;
    [SerializeField]
    private FootPrintCreator footPrintCreator;

    [SerializeField]
    private ArtStudioPaintHolderMixData[] mixDatas;
    [SerializeField]
    private ColorScriptableObject currentColor;

    [SerializeField]
    private ColliderTriggerEvent triggerEvent;
    [SerializeField]
    private BaseParticle splashParticlePrefab;
    [SerializeField]
    private Transform splashParticleTransform;

    [SerializeField]
    private bool bAllowPaintBrush = true;

    static int Shader_Color = Shader.PropertyToID("_Color");
    private MaterialPropertyBlock propertyBlock;
    /// <summary>
    /// Fill count, clamped to the last key time of scaleCurve and used as the curve input for the
    /// pot's scale.
    /// </summary>
    private byte timesFilled;

    private Coroutine animateFillCoroutine;

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_FILL = networkObject.RegisterRPC(ClientSetFill, HawkNetworking.RPCValidateMask.Server);
        RPC_CLIENT_SPLASH = networkObject.RegisterRPC(ClientSplash, HawkNetworking.RPCValidateMask.Server);
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);


        // Tube and trigger events are handled only on the server, which owns fill state; every
        // peer tints its footprints with the starting color.
        if (networkObject.IsServer())
        {
            if (paintTubes != null)
            {
                foreach (var paintTube in paintTubes)
                {
                    paintTube.onPaintOut += OnPaintOut;
                }
            }

            triggerEvent.onTriggerEnter.AddListener(OnTriggerEnterEvent);
        }

        if(footPrintCreator && currentColor)
        {
            Color c = currentColor.GetColor();
            c.a = 1;
            footPrintCreator.SetEmitterColorLocal(c);
        }
    }

    private void OnTriggerEnterEvent(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if(bAllowPaintBrush)
        {
            ArtStudioPaintBrush paintBrush = collider.GetComponentInParent<ArtStudioPaintBrush>();
            if (paintBrush)
            {
                paintBrush.ServerApplyColor(GetCurrentColor());

                ServerTryPlaySplash();
            }
        }

        RagdollFoot foot = collider.GetComponentInChildren<RagdollFoot>();
        // Only counts when the RagdollFoot sits on a direct child of the entered collider's
        // object.
        if (foot && foot.transform.parent == collider.transform)
        {
            ServerTryPlaySplash();
        }
    }

    /// <summary>
    /// If no mix entry matches the pair, the pot keeps its color and fill. Matching entries apply
    /// in array order, each tested against the color set by the one before.
    /// </summary>
    private void OnPaintOut(ColorScriptableObject colorSO)
    {
        if (currentColor)
        {
            ColorScriptableObject mixed;
            foreach (var mixData in mixDatas)
            {
                if (mixData.IsMix(currentColor, colorSO, out mixed))
                {
                    currentColor = mixed;
                    ServerFillColor(mixed.GetColor());
                }
            }
        }
        else
        {
            currentColor = colorSO;
            ServerFillColor(currentColor.GetColor());
        }
    }

    private void OnParticleCollision(GameObject other)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        if (other.GetComponentElseParent<IWaterDamage>() != null)
        {
            ServerReset();
        }
    }

    /// <summary>
    /// Splashes closer together than this many seconds are dropped; timeSinceLastSplash holds the
    /// Time.time of the last one sent.
    /// </summary>
    private const float minTimeSinceLastSplash = 0.3f;
    private float timeSinceLastSplash;
    private void ServerTryPlaySplash()
    {
        if (Time.time - timeSinceLastSplash < minTimeSinceLastSplash)
            return;

        if (!splashParticleTransform || !splashParticlePrefab)
            return;

        timeSinceLastSplash = Time.time;

        networkObject.SendRPCUnreliable(RPC_CLIENT_SPLASH, HawkNetworking.RPCRecievers.All);
    }

    /// <summary>
    /// Increments the fill; e.g. with a last curve key at 3, fills run 1, 2, 3, 3. The server
    /// applies the state itself because OthersBuffered leaves it out.
    /// </summary>
    public void ServerFillColor(Color color)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        color.a = 1;
        timesFilled += 1;
        timesFilled = (byte)Mathf.Clamp(timesFilled, 0, scaleCurve.keys[scaleCurve.length - 1].time);

        // update clients with our expected state.
        OnFillColor(timesFilled, color);

        // Update our clients with server state changes
        networkObject.SendRPC(RPC_CLIENT_SET_FILL, true, HawkNetworking.RPCRecievers.OthersBuffered, HawkNetworking.HawkNetworkManager.DefaultInstance.GetTimestep(), timesFilled, color);
    }

    /// <summary>
    /// Requires that a fill animation has already created the property block. It keeps the current
    /// tint and sets the fill to zero. Old buffered fills are cleared first, so late joiners replay
    /// only this reset.
    /// </summary>
    public void ServerReset()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        if (propertyBlock == null)
            return;

        Color color = propertyBlock.GetColor(Shader_Color);
        color.a = 1;
        timesFilled = 0;
        currentColor = null;
        OnFillColor(timesFilled, color);

        networkObject.ClearBuffered(RPC_CLIENT_SET_FILL);

        networkObject.SendRPC(RPC_CLIENT_SET_FILL, HawkNetworking.RPCRecievers.OthersBuffered, HawkNetworking.HawkNetworkManager.DefaultInstance.GetTimestep(), timesFilled, color);
    }

    private void OnFillColor(byte timesFilled, Color color)
    {
        if(animateFillCoroutine != null)
        {
            StopCoroutine(animateFillCoroutine);
        }

        if (footPrintCreator)
        {
            footPrintCreator.SetEmitterColorLocal(color);
        }
        animateFillCoroutine = StartCoroutine(AnimateFillColor(timesFilled, color));
    }

    /// <summary>
    /// Scales toward the curve value for the fill count over one second. A first fill or a reset
    /// sets the block color up front, so the tint jumps rather than blending from old paint. When
    /// the fill is zero, the mesh shrinks and is then hidden.
    /// </summary>
    IEnumerator AnimateFillColor(byte timesFilled, Color color)
    {
        float startTime = Time.time;

        float targetScale = scaleCurve.Evaluate(timesFilled);
        float currentScale = meshRenderer.transform.localScale.x;
        float lerpValue = 0;

        float lerpTime = 1.0f;

        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
            propertyBlock.SetColor(Shader_Color, color);
        }
        else if (timesFilled <= 1)
        {
            propertyBlock.SetColor(Shader_Color, color);
        }

        Color currentColor = propertyBlock.GetColor(Shader_Color);

        if (meshRenderer)
        {
            meshRenderer.gameObject.SetActive(true);
        }

        while (lerpValue <= 1.0f)
        {
            yield return null;

            lerpValue = (Time.time - startTime) / lerpTime;
            Color c = Color.Lerp(currentColor, color, lerpValue);
            float s = Mathf.Lerp(currentScale, targetScale, lerpValue);
            meshRenderer.transform.localScale = new Vector3(s, s, s);
            propertyBlock.SetColor(Shader_Color, c);
            meshRenderer.SetPropertyBlock(propertyBlock);
        }

        if (meshRenderer)
        {
            meshRenderer.gameObject.SetActive(timesFilled != 0);
        }
    }

    private void ClientSplash(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // Uses the color asset if this peer has one, and otherwise the pot's current shader tint.
        Color? splashColor = null;

        if (currentColor)
        {
            splashColor = currentColor.GetColor();
        }
        else if (propertyBlock != null)
        {
            splashColor = propertyBlock.GetColor(Shader_Color);
        }

        if (!splashParticlePrefab || !splashColor.HasValue || !splashParticleTransform)
            return;

        BaseParticle particle = UnitySingleton<ParticleManager>.Instance.Pop(splashParticlePrefab, SoundRoom.None);

        if (!particle)
            return;

        var allPS = particle.GetParticleSystems();
        foreach (ParticleSystem ps in allPS)
        {
            ParticleSystem.MainModule mainModule = ps.main;
            mainModule.startColor = splashColor.Value;
        }

        particle.transform.SetPositionAndRotation(splashParticleTransform.position, splashParticleTransform.rotation);
        particle.Play();

        UnitySingleton<ParticleManager>.Instance.Push(splashParticlePrefab, particle);
    }

    private ulong fillTimestep;
    /// <summary>
    /// Uses &gt;, so a message with the same timestep as the last one still applies. Reads follow
    /// the send order: timestep, fill, color.
    /// </summary>
    private void ClientSetFill(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        ulong timestep = reader.ReadUInt64();
        if (fillTimestep > timestep)
            return;

        fillTimestep = timestep;
        timesFilled = reader.ReadByte();
        Color c = reader.ReadColor();
        OnFillColor(timesFilled, c);
    }

    public ColorScriptableObject GetCurrentColor()
    {
        return currentColor;
    }
}
