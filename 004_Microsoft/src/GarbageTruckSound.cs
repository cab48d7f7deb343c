/*
 * Plays the garbage truck lift sound on every peer. GarbageTruckLiftSound sends an RPC to all
 * receivers, and the handler plays the FMOD event once, attached to this object.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class GarbageTruckSound : PlayerVehicleRoadSound
{
    [Header("Events")]
    [SerializeField, EventRef]
    private string truckLiftSound = "event:/Vehicles/GarbageTruck_Machine";
    private byte RPC_CLIENT_GARBAGE_TRUCK_LIFT_START;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        // The returned id must be stored before GarbageTruckLiftSound is called, because SendRPC
        // addresses the handler by this id.
        RPC_CLIENT_GARBAGE_TRUCK_LIFT_START = networkObject.RegisterRPC(GarbageTruckLiftStart);
    }

    public void GarbageTruckLiftSound()
    {
        networkObject.SendRPC(RPC_CLIENT_GARBAGE_TRUCK_LIFT_START, RPCRecievers.All);
    }

    private void GarbageTruckLiftStart(HawkNetReader reader, HawkRPCInfo info)
    {
        RuntimeManager.PlayOneShotAttached(truckLiftSound, gameObject);
    }
}
