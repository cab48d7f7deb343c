/*
 * Base for vehicle customization components and their network data. In Awake, the component
 * subscribes to the network behaviour's start and RPC-registration callbacks and to the world
 * object's replacement event, if those components exist. networkObject is stored only when
 * NetworkStart runs, so it stays null before that. When the object is replaced, the replacement's
 * customization component is found and handed to OnReplacementCustomize, so that subclasses can
 * copy their state onto it.
 */
using HawkNetworking;
using System;
using UnityEngine;

/// <summary>
/// Holds no fields at this level; subclasses extend Serialize and Deserialize in matching order.
/// </summary>
[System.Serializable]
public class VehicleCustomizeDataBase : IHawkMessage
{
    public virtual void Deserialize(HawkNetReader reader)
    {
    }

    public virtual void Serialize(HawkNetWriter writer)
    {
    }
}

[DisallowMultipleComponent]
public abstract class PlayerVehicleCustomizeBase : MonoBehaviour, ISerializationCallbackReceiver
{
    protected HawkNetworkBehaviour networkBehaviour;
    protected HawkNetworkObject networkObject;

    protected WorldDynamicObject worldDynamicObject;

    public abstract VehicleCustomizeDataBase ExportVehicleCustomizeData();
    public abstract void ImportVehicleCustomizeData(VehicleCustomizeDataBase customizeData);

    protected virtual void Awake()
    {
        networkBehaviour = GetComponent<HawkNetworkBehaviour>();
        if (networkBehaviour != null)
        {
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }

        worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }

    }

    protected virtual void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    protected virtual void RegisterRPCs(HawkNetworkObject networkObject)
    {
    }


    protected virtual void OnReplacement(HawkNetworkObject replacementObject)
    {
        // A null replacement is ignored, as is one with no network behaviour or no customization
        // component.
        if (replacementObject == null) return;

        HawkNetworkBehaviour networkBehaviour = replacementObject.GetNetworkBehaviour();
        if (networkBehaviour)
        {
            PlayerVehicleCustomizeBase replacementVehicleCustomize = networkBehaviour.GetComponent<PlayerVehicleCustomizeBase>();
            if (replacementVehicleCustomize)
            {
                OnReplacementCustomize(replacementVehicleCustomize);
            }
        }
    }

    protected virtual void OnReplacementCustomize(PlayerVehicleCustomizeBase replacement)
    {

    }


    #region Serializer/Deserializer Callback

    public virtual void OnBeforeSerialize()
    {
    }

    public virtual void OnAfterDeserialize()
    {

    }

    #endregion
}
