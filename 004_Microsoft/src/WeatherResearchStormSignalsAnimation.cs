/*
 * Sends storm-plane scene effects from the server to every client. Each Server method that sends
 * an RPC returns early off the server, and its Client handler sets an Animator trigger or enables
 * the wind audio, doing nothing when that reference is unassigned. Three Server methods send
 * nothing and instead forward to the storm area or the storm plane.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class WeatherResearchStormSignalsAnimation : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_PLAY_EXIT_SIGN;
    private byte RPC_CLIENT_ENABLE_WIND;
    private byte RPC_CLIENT_TRIGGER_PLANE_LIGHTS_DIM;
    private byte RPC_CLIENT_TRIGGER_PLANE_LIGHTS_SWITCH;
    private byte RPC_CLIENT_TRIGGER_PLANE_CARGO_PALLET;
    private byte RPC_CLIENT_TRIGGER_PLANE_ROOFNET;

    [SerializeField]
    private WeatherResearchStormArea stormArea;
    [SerializeField]
    private WeatherResearchStormPlane stormPlane;
    [SerializeField]
    private Animator exitSignAnimator;
    [SerializeField]
    private WeatherResearchStormPlaneWindAudio windAudio;
    [SerializeField]
    private Animator planeLights;
    [SerializeField]
    private Animator planeCargoPallet;
    [SerializeField]
    private Animator planeRoofnet;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_EXIT_SIGN = networkObject.RegisterRPC(ClientPlayExitSign, (RPCValidateMask)1);
        RPC_CLIENT_ENABLE_WIND = networkObject.RegisterRPC(ClientEnableWind, (RPCValidateMask)1);
        RPC_CLIENT_TRIGGER_PLANE_LIGHTS_DIM = networkObject.RegisterRPC(ClientTriggerPlaneLightsDim, (RPCValidateMask)1);
        RPC_CLIENT_TRIGGER_PLANE_LIGHTS_SWITCH = networkObject.RegisterRPC(ClientTriggerPlaneLightsSwitch, (RPCValidateMask)1);
        RPC_CLIENT_TRIGGER_PLANE_CARGO_PALLET = networkObject.RegisterRPC(ClientTriggerPlaneCargoPallet, (RPCValidateMask)1);
        RPC_CLIENT_TRIGGER_PLANE_ROOFNET = networkObject.RegisterRPC(ClientTriggerPlaneRoofnet, (RPCValidateMask)1);
    }
    public void ServerEnableWind()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Enabling the wind audio component runs its OnEnable, which starts whichever wind sounds
        // the current camera positions call for.
        networkObject.SendRPC(RPC_CLIENT_ENABLE_WIND, true,RPCRecievers.All);
    }

    /// <summary>
    /// This method and the two that follow have no server check of their own; they only forward the
    /// call.
    /// </summary>
    public void ServerEvacuateAllPlayersFromSeats()
    {
        if (stormPlane)
        {
            stormPlane.ServerEvacuateAllPlayersFromSeats();
        }
    }

    public void ServerDisableMissionDialogWhenExiting()
    {
        if (stormArea)
        {
            stormArea.ServerDisableMissionDialogWhenExiting();
        }
    }
    public void ServerReturnToAirPort()
    {
        if (stormArea)
        {
            stormArea.ServerReturnToAirport();
        }
    }
    public void ServerTriggerExitSign()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_PLAY_EXIT_SIGN, true,RPCRecievers.All);
    }
    public void ServerTriggerPlaneLightsDim()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_TRIGGER_PLANE_LIGHTS_DIM, RPCRecievers.All);
    }
    public void ServerTriggerPlaneLights()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_TRIGGER_PLANE_LIGHTS_SWITCH, RPCRecievers.All);
    }
    public void ServerTriggerPlaneCargoPallet()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_TRIGGER_PLANE_CARGO_PALLET, true, RPCRecievers.All);
    }
    public void ServerTriggerPlaneCargoRoofnet()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_TRIGGER_PLANE_ROOFNET, true, RPCRecievers.All);
    }

    /// <summary>
    /// Each trigger name must match a parameter in its Animator: "tExit" here, "tBreak" for the
    /// roofnet and the cargo pallet, and "tDim" and "tSwitch" on the shared planeLights Animator.
    /// </summary>
    private void ClientPlayExitSign(HawkNetReader reader, HawkRPCInfo info)
    {
        if (exitSignAnimator)
        {
            exitSignAnimator.SetTrigger("tExit");
        }
    }
    private void ClientEnableWind(HawkNetReader reader, HawkRPCInfo info)
    {
        if (windAudio)
        {
            windAudio.enabled = true;
        }
    }
    private void ClientTriggerPlaneRoofnet(HawkNetReader reader, HawkRPCInfo info)
    {
        if (planeRoofnet)
        {
            planeRoofnet.SetTrigger("tBreak");
        }
    }
    private void ClientTriggerPlaneCargoPallet(HawkNetReader reader, HawkRPCInfo info)
    {
        if (planeCargoPallet)
        {
            planeCargoPallet.SetTrigger("tBreak");
        }
    }
    private void ClientTriggerPlaneLightsDim(HawkNetReader reader, HawkRPCInfo info)
    {
        if (planeLights)
        {
            planeLights.SetTrigger("tDim");
        }
    }
    private void ClientTriggerPlaneLightsSwitch(HawkNetReader reader, HawkRPCInfo info)
    {
        if (planeLights)
        {
            planeLights.SetTrigger("tSwitch");
        }
    }
}
