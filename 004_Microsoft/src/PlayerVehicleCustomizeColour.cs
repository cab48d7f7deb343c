/*
 * Adds a replicated primary colour to vehicle customization. SetPrimaryColour normalizes the
 * colour, raises onColorChangedCallback and writes it into the shared property block. When asked
 * to replicate, it has the server broadcast the colour by RPC; clients apply the broadcast without
 * sending it on. If replication is requested before the network object exists, bPendSend defers
 * the send until NetworkStart on the server. The colour also travels in VehicleCustomizeColourData
 * for export and import.
 */
using HawkNetworking;
using UnityEngine;

[System.Serializable]
public class VehicleCustomizeColourData : VehicleCustomizeData
{
    public override void Deserialize(HawkNetReader reader)
    {
        base.Deserialize(reader);

        // Read after the base fields, in the same order Serialize writes them.
        primaryColor = reader.ReadColor();
    }

    public override void Serialize(HawkNetWriter writer)
    {
        base.Serialize(writer);

        writer.Write(primaryColor);
    }

    public SerializableColor primaryColor = Color.white;
}

[ExecuteInEditMode]
public class PlayerVehicleCustomizeColour : PlayerVehicleCustomize
{
    /// <summary>
    /// Cached shader property ID, so each colour change avoids a string lookup.
    /// </summary>
    static readonly int COLOR_PROPERTY_ID = Shader.PropertyToID("_ReplaceColor");

    byte RPC_CLIENT_VEHICLE_CUSTOMIZE_CHANGED_COLOUR = 0;

    [SerializeField]
    protected Color defaultPrimaryColor = Color.white;

    Color primaryColor;

    public delegate void VehicleCustomizeColorCallback(PlayerVehicleCustomizeColour customize, Color color);
    public event VehicleCustomizeColorCallback onColorChangedCallback;

    /// <summary>
    /// Set when replication was requested while networkObject was still null. NetworkStart then
    /// sends once, if this is the server.
    /// </summary>
    bool bPendSend = false;


    protected override void Awake()
    {
        base.Awake();

        SetPrimaryColour(defaultPrimaryColor, false);
    }

    /// <summary>
    /// Keeps the edit-mode look in step with the inspector's default colour.
    /// </summary>
    protected virtual void OnValidate()
    {
        SetPrimaryColour(defaultPrimaryColor, false);
    }

    protected override void OnReplacementCustomize(PlayerVehicleCustomizeBase replacement)
    {
        base.OnReplacementCustomize(replacement);

        PlayerVehicleCustomizeColour replacementColor = replacement as PlayerVehicleCustomizeColour;
        if(replacementColor)
        {
            // Replicates, so the replacement's clients receive the colour too.
            replacementColor.SetPrimaryColour(primaryColor, true);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_VEHICLE_CUSTOMIZE_CHANGED_COLOUR = networkObject.RegisterRPC(ClientVehicleCustomizeChangedColour);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(bPendSend && networkObject.IsServer())
        {
            bPendSend = false;
            ServerSendVehicleCustomizeColor();
        }
    }

    public void SetPrimaryColour(Color color, bool bServerReplicate = true)
    {
        // Colour intensity is brought down to 1 (HDR), and alpha always comes from the default colour,
        // never from the input.
        UnityExtensions.SetColorHDR(ref color, 1f);
        color.a = defaultPrimaryColor.a;

        primaryColor = color;

        onColorChangedCallback?.Invoke(this, color);

        // While renderers is not yet filled, the colour is stored and announced but neither
        // applied nor replicated.
        if (renderers == null) return;

        if (materialProperty != null)
        {
            materialProperty.SetColor(COLOR_PROPERTY_ID, color);
        }

        ApplyProperty();

        if (bServerReplicate)
        {
            if (networkObject != null)
            {
                bPendSend = false;
                // A client with a network object clears the pending flag and sends nothing; only
                // the server broadcasts.
                if (networkObject.IsServer())
                    ServerSendVehicleCustomizeColor();
            }
            else
            {
                bPendSend = true;
            }
        }
    }

    public void RndPrimaryColour()
    {
        // Gives any hue at full saturation with a value between 0.7 and 1, so the colour is never
        // grey or very dark.
        SetPrimaryColour(UnityEngine.Random.ColorHSV(0f, 1f, 1f, 1f, 0.7f, 1f), true);
    }

    public Color GetPrimaryColour()
    {
        return primaryColor;
    }

    #region Serializer/Deserializer Callback

    public override void OnAfterDeserialize()
    {
        base.OnAfterDeserialize();

        // After Unity deserializes the inspector fields, the current colour is reset to the
        // default.
        primaryColor = defaultPrimaryColor;
    }

    #endregion


    #region Data

    public override VehicleCustomizeDataBase ExportVehicleCustomizeData()
    {
        VehicleCustomizeColourData customizeData = new VehicleCustomizeColourData();
        return OnExportVehicleCustomizeData(customizeData);
    }

    protected override VehicleCustomizeDataBase OnExportVehicleCustomizeData(VehicleCustomizeDataBase data)
    {
        VehicleCustomizeColourData customizeData = data as VehicleCustomizeColourData;
        if(customizeData != null)
        {
            customizeData.primaryColor = primaryColor;
        }

        return base.OnExportVehicleCustomizeData(data);
    }

    protected override void OnImportVehicleCustomizeData(VehicleCustomizeDataBase data)
    {
        base.OnImportVehicleCustomizeData(data);

        VehicleCustomizeColourData customizeData = data as VehicleCustomizeColourData;

        if(customizeData != null)
        {
            SetPrimaryColour(customizeData.primaryColor);
        }
    }

    void ServerSendVehicleCustomizeColor()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_VEHICLE_CUSTOMIZE_CHANGED_COLOUR, true, RPCRecievers.All, primaryColor);
    }

    void ClientVehicleCustomizeChangedColour(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already holds the colour it broadcast, so it ignores its own RPC.
        if (networkObject.IsServer()) return;

        Color color = reader.ReadColor();
        // Clients ask to replicate here, but since they are not the server this only clears
        // bPendSend.
        SetPrimaryColour(color);
    }

    #endregion

    
}
