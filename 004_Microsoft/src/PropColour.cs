/*
 * Tints a set of renderers with one primary colour by writing the _ReplaceColor shader property
 * through a shared MaterialPropertyBlock, so the materials themselves are not edited. The colour
 * starts from defaultPrimaryColor and is applied in Start. On the server each change is replicated
 * to all peers by RPC, and onColourChanged lets other components follow it. When a
 * WorldDynamicObject swaps this object for a replacement, the current colour is carried over and
 * the replacement is flagged so its own Start does not reset it.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class PropColourUnityEvent : UnityEvent<Color> { }

[ExecuteInEditMode]
[DisallowMultipleComponent]
public class PropColour : HawkNetworkSubBehaviour, ISerializationCallbackReceiver
{
    private static readonly int COLOR_PROPERTY_ID = Shader.PropertyToID("_ReplaceColor");

    protected byte RPC_CLIENT_SET_PRIMARY_COLOUR;

    [SerializeField]
    protected Color defaultPrimaryColor = Color.white;

    public PropColourUnityEvent onColourChanged;

    [SerializeField]
    protected Renderer[] renderers;

    protected Color primaryColor;

    protected MaterialPropertyBlock materialProperty;
    protected WorldDynamicObject worldDynamicObject;

    /// <summary>
    /// Set on a replacement object so Start skips applying the default colour over the carried-over
    /// one.
    /// </summary>
    protected bool bHasBeenReplaced;

    protected virtual void Awake()
    {
        worldDynamicObject = GetComponent<WorldDynamicObject>();

        if (worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }

        primaryColor = defaultPrimaryColor;
    }

    protected virtual void Start()
    {
        if (!bHasBeenReplaced)
        {
            SetPrimaryColour(primaryColor, false);
        }
    }

    public void OnBeforeSerialize()
    {
        return;
    }

    public void OnAfterDeserialize()
    {
        // Keeps the runtime colour in step with the serialized default after each load or
        // inspector edit.
        primaryColor = defaultPrimaryColor;
    }

    protected virtual void OnReplacement(HawkNetworkObject replacementObject)
    {
        var networkBehaviour = replacementObject.GetNetworkBehaviour();
        if (networkBehaviour)
        {
            var propColour = networkBehaviour.GetComponent<PropColour>();
            if (propColour)
            {
                propColour.SetPrimaryColour(primaryColor);
                propColour.bHasBeenReplaced = true;
            }
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();
        SetPrimaryColour(defaultPrimaryColor);
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_PRIMARY_COLOUR = networkObject.RegisterRPC(ClientSetPrimaryColour);
    }

    public virtual void SetPrimaryColour(Color color, bool bServerReplicate = true)
    {
        primaryColor = color;
        // Listeners are told even when there are no renderers to tint.
        onColourChanged?.Invoke(color);

        if (renderers == null)
        {
            return;
        }

        // Created on first use, since this can run from OnValidate in the editor before any
        // runtime setup.
        if (materialProperty == null)
        {
            materialProperty = new MaterialPropertyBlock();
        }

        materialProperty?.SetColor(COLOR_PROPERTY_ID, color);

        ApplyProperty();

        if (networkObject != null && networkObject.IsServer() && bServerReplicate)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_PRIMARY_COLOUR, true, RPCRecievers.All, color);
        }
    }

    protected void ApplyProperty()
    {
        if (renderers == null)
        {
            return;
        }

        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer)
            {
                renderer.SetPropertyBlock(materialProperty);
            }
        }
    }

    protected virtual void ClientSetPrimaryColour(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the colour before sending. On a client the nested
        // SetPrimaryColour does not resend, because that peer is not the server.
        if (networkObject.IsServer())
        {
            return;
        }

        var color = reader.ReadColor();
        SetPrimaryColour(color);
    }

    public void MarkHasBeenReplaced()
    {
        bHasBeenReplaced = true;
    }

    public Color GetDefaultPrimaryColor()
    {
        return defaultPrimaryColor;
    }

    public Color GetPrimaryColor()
    {
        return primaryColor;
    }
}
