/*
 * Colours an ice cream scoop through a MaterialPropertyBlock. The server calls SetIceCreamData,
 * which sends the serialized data and a smoothing flag to the other peers and applies them
 * locally. Clients apply the same data in ClientSetIceCreamData. SetIceCreamData_Internal writes
 * the colours, then either snaps the sprinkle and sauce visibility or fades it over one second in
 * a coroutine. Start and OnValidate apply the stored data without fading, so the scoop looks right
 * in the editor too.
 */
using System;
using System.Collections;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Lets Start and OnValidate run in edit mode, so inspector changes show without entering play.
/// </summary>
[ExecuteInEditMode, ExecuteAlways]
public class IceCreamScoopRenderer : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_ICECREAM_DATA;

    [SerializeField]
    private MeshRenderer renderer;
    [SerializeField]
    private IceCreamData iceCreamData;

    private MaterialPropertyBlock propertyBlock;
    /// <summary>
    /// These stay between 0 and 1 and persist between calls. A fade that is interrupted restarts
    /// from the value it reached.
    /// </summary>
    private float sprinklesVisiblity;
    private float sauceVisiblity;
    private Coroutine sprinklesChangeCoroutine;
    private Coroutine sauceChangeCoroutine;

    private static int PropertyID_CustomSprinkleColor = Shader.PropertyToID("_CustomSprinkleColor");
    private static int PropertyID_IceCreamColor = Shader.PropertyToID("_IceCreamColor");
    private static int PropertyID_IceCreamSauceColor = Shader.PropertyToID("_IceCreamSauceColor");
    private static int PropertyID_SprinklesVisiblity = Shader.PropertyToID("_SprinklesVisiblity");
    private static int PropertyID_SauceVisiblity = Shader.PropertyToID("_SauceVisiblity");

    private void Start()
    {
        SetIceCreamData_Internal(iceCreamData, false);
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_ICECREAM_DATA = networkObject.RegisterRPC(ClientSetIceCreamData);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void OnValidate()
    {
        base.OnValidate();
        SetIceCreamData_Internal(iceCreamData, false);
    }

    private void ApplyProperty()
    {
        if (renderer)
        {
            renderer.SetPropertyBlock(propertyBlock);
        }
    }

    private IEnumerator SprinklesChange()
    {
        float startVis = sprinklesVisiblity;
        // The target is read from the field, which SetIceCreamData_Internal assigns before it
        // starts this coroutine.
        float endVis = iceCreamData.bHasSprinkles ? 1f : 0f;
        float progress = 0f;
        float time = Time.time;
        while (progress <= 1f)
        {
            yield return null;
            // The fade lasts one second. For example, after 0.5 s progress is 0.5, so a fade from
            // 0 to 1 shows 0.5. Mathf.Lerp clamps progress, so the last frame lands exactly on
            // endVis before the loop exits at progress above 1.
            progress = (Time.time - time) / 1f;
            sprinklesVisiblity = Mathf.Lerp(startVis, endVis, progress);
            propertyBlock.SetFloat(PropertyID_SprinklesVisiblity, sprinklesVisiblity);
            ApplyProperty();
        }
        sprinklesChangeCoroutine = null;
    }

    private IEnumerator SauceChange()
    {
        float startVis = sauceVisiblity;
        float endVis = iceCreamData.bHasSauce ? 1f : 0f;
        float progress = 0f;
        float time = Time.time;
        while (progress <= 1f)
        {
            yield return null;
            progress = (Time.time - time) / 1f;
            sauceVisiblity = Mathf.Lerp(startVis, endVis, progress);
            propertyBlock.SetFloat(PropertyID_SauceVisiblity, sauceVisiblity);
            ApplyProperty();
        }
        sauceChangeCoroutine = null;
    }

    private void ClientSetIceCreamData(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the bytes first and the boolean second, matching the argument order in
        // SetIceCreamData.
        iceCreamData = SerializerDeserializerExtensions.Deserialize<IceCreamData>(iceCreamData, reader.ReadBytesAndSize());
        bool bVisiblitySmoothing = reader.ReadBoolean();
        SetIceCreamData_Internal(iceCreamData, bVisiblitySmoothing);
    }

    public IceCreamData GetIceCreamData()
    {
        return iceCreamData;
    }

    public void SetIceCreamData(IceCreamScoopRenderer renderer, bool bVisiblitySmoothing = true)
    {
        // Copies another renderer's data and broadcasts it as this scoop's own.
        SetIceCreamData(renderer.iceCreamData, bVisiblitySmoothing);
    }

    public void SetIceCreamData(IceCreamData iceCreamData, bool bVisiblitySmoothing = true)
    {
        // Non-server calls are dropped. Clients change only through the RPC.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        // Uses OthersBuffered because the server applies the data itself on the next line.
        networkObject.SendRPC(RPC_CLIENT_SET_ICECREAM_DATA, true, RPCRecievers.OthersBuffered, SerializerDeserializerExtensions.SerializeNonAlloc((IHawkMessage)iceCreamData), bVisiblitySmoothing);
        SetIceCreamData_Internal(iceCreamData, bVisiblitySmoothing);
    }

    private void SetIceCreamData_Internal(IceCreamData iceCreamData, bool bVisiblitySmoothing = true)
    {
        // Stored first so the fade coroutines read the new target.
        this.iceCreamData = iceCreamData;
        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
        }
        propertyBlock.SetColor(PropertyID_IceCreamColor, iceCreamData.iceCreamColor);
        propertyBlock.SetColor(PropertyID_IceCreamSauceColor, iceCreamData.iceCreamSauceColor);
        if (iceCreamData.bHasRainbowSprinkles)
        {
            // Rainbow sprinkles write default(Color) in place of the custom colour.
            propertyBlock.SetColor(PropertyID_CustomSprinkleColor, default(Color));
        }
        else
        {
            // Forces the custom sprinkle colour fully opaque before it is sent to the shader.
            iceCreamData.customSprinklesColor.a = 1f;
            propertyBlock.SetColor(PropertyID_CustomSprinkleColor, iceCreamData.customSprinklesColor);
        }
        // Stops running fades so a new fade starts from the current intermediate value rather than
        // racing the old one.
        if (sprinklesChangeCoroutine != null)
        {
            StopCoroutine(sprinklesChangeCoroutine);
            sprinklesChangeCoroutine = null;
        }
        if (sauceChangeCoroutine != null)
        {
            StopCoroutine(sauceChangeCoroutine);
            sauceChangeCoroutine = null;
        }
        if (bVisiblitySmoothing)
        {
            // Convert.ToSingle maps a bool to 1 or 0, and a fade starts only when that differs
            // from the current value. For example, sprinkles on with visibility at 0.4 fades from
            // 0.4 to 1.
            if (Convert.ToSingle(iceCreamData.bHasSprinkles) != sprinklesVisiblity)
            {
                sprinklesChangeCoroutine = StartCoroutine(SprinklesChange());
            }
            if (Convert.ToSingle(iceCreamData.bHasSauce) != sauceVisiblity)
            {
                sauceChangeCoroutine = StartCoroutine(SauceChange());
            }
        }
        else
        {
            sprinklesVisiblity = Convert.ToSingle(iceCreamData.bHasSprinkles);
            sauceVisiblity = Convert.ToSingle(iceCreamData.bHasSauce);
        }
        // Pushes the current values now. With smoothing these are the fade's starting values, and
        // the coroutines update them each frame.
        propertyBlock.SetFloat(PropertyID_SprinklesVisiblity, sprinklesVisiblity);
        propertyBlock.SetFloat(PropertyID_SauceVisiblity, sauceVisiblity);
        ApplyProperty();
    }
}
