/*
 * Routes imported customization data to the server. ImportVehicleCustomizeData applies data
 * directly when there is no network object or when this is the server. A client instead serializes
 * the data and sends it by RPC, and the server's handler deserializes it against a freshly
 * exported data object and imports it. Subclasses hook OnExportVehicleCustomizeData and
 * OnImportVehicleCustomizeData, and push material changes to every child renderer through one
 * shared property block.
 */
using HawkNetworking;
using UnityEngine;

[System.Serializable]
public class VehicleCustomizeData : VehicleCustomizeDataBase
{
    public override void Deserialize(HawkNetReader reader)
    {
        base.Deserialize(reader);
    }

    public override void Serialize(HawkNetWriter writer)
    {
        base.Serialize(writer);
    }
}

public class PlayerVehicleCustomize : PlayerVehicleCustomizeBase
{
    /// <summary>
    /// Set from RegisterRPC's return value in RegisterRPCs; it stays 0 until then.
    /// </summary>
    byte RPC_SERVER_VEHICLE_IMPORT_CUSTOMIZE_DATA = 0;

    protected Renderer[] renderers;
    protected MaterialPropertyBlock materialProperty;

    protected override void Awake()
    {
        base.Awake();

        // The true argument includes inactive children, so hidden parts also receive the property
        // block.
        renderers = GetComponentsInChildren<Renderer>(true);
        materialProperty = new MaterialPropertyBlock();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_VEHICLE_IMPORT_CUSTOMIZE_DATA = networkObject.RegisterRPC(ServerVehicleImportCustomizeData);
    }

    protected virtual void ApplyProperty()
    {
        if (materialProperty == null) return;

        foreach (var render in renderers)
        {
            if(render)
                render.SetPropertyBlock(materialProperty);
        }
    }

    void ServerVehicleImportCustomizeData(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only the server applies imported data; a client that receives this call ignores it.
        if (!networkObject.IsServer()) return;

        VehicleCustomizeDataBase exportedData = ExportVehicleCustomizeData();
        var customData = reader.ReadBytesAndSize();
        VehicleCustomizeDataBase dataCustomizeData = exportedData.Deserialize<VehicleCustomizeDataBase>(customData);
        if (dataCustomizeData != null)
        {
            ImportVehicleCustomizeData(dataCustomizeData);
        }
    }

    public override VehicleCustomizeDataBase ExportVehicleCustomizeData()
    {
        VehicleCustomizeData customizeData = new VehicleCustomizeData();
        return OnExportVehicleCustomizeData(customizeData);
    }

    protected virtual VehicleCustomizeDataBase OnExportVehicleCustomizeData(VehicleCustomizeDataBase data)
    {
        return data;
    }

    public override void ImportVehicleCustomizeData(VehicleCustomizeDataBase customizeData)
    {
        if (customizeData == null) return;

        if (networkObject == null || networkObject.IsServer())
        {
            OnImportVehicleCustomizeData(customizeData);
        }
        else
        {
            // A client does not apply the data itself; the server's handler imports it instead.
            var customSerial = customizeData.SerializeNonAlloc();
            networkObject.SendRPC(RPC_SERVER_VEHICLE_IMPORT_CUSTOMIZE_DATA, RPCRecievers.Server, customSerial);
        }
    }

    protected virtual void OnImportVehicleCustomizeData(VehicleCustomizeDataBase data)
    {

    }
}
