/*
 * Lets a bridge pillar light its beam. When the required AncientTrialHatInteractor reports a
 * server activation, the server tells all receivers to fire the Animator trigger tActivate.
 * AnimationEvent_ActivateBridgeBeam then calls ActivateBeam with beamType on the
 * AncientTrialBeamBridge found by GUID.
 */
using System;
using UnityEngine;
using HawkNetworking;

[RequireComponent(typeof(AncientTrialHatInteractor))]
public class AncientTrialBridgePillar : HawkNetworkBehaviour
{
    [SerializeField] private string bridgeGUIDStr;
    [SerializeField] private AncientTrialBridgeBeamType beamType;

    private byte RPC_CLIENT_ACTIVATE;

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ACTIVATE = networkObject.RegisterRPC(ClientActivate);
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        GetComponent<AncientTrialHatInteractor>().onServerActivated += OnServerActivated;
    }

    private void OnServerActivated(AncientTrialHatInteractor interactor)
    {
        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ACTIVATE, HawkNetworking.RPCRecievers.All);
        }
    }

    /// <summary>
    /// Acts locally wherever it runs; a bad GUID string, no GUIDComponent, or no
    /// AncientTrialBeamBridge on it all end with nothing activated.
    /// </summary>
    public void AnimationEvent_ActivateBridgeBeam()
    {
        if (Guid.TryParse(bridgeGUIDStr, out Guid guid))
        {
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);

            if (guidComponent)
            {
                AncientTrialBeamBridge beamBridge = guidComponent.GetComponent<AncientTrialBeamBridge>();

                if (beamBridge)
                {
                    beamBridge.ActivateBeam(beamType);
                }
            }
        }
    }

    /// <summary>
    /// No sender check is made here; a missing Animator only skips the trigger.
    /// </summary>
    private void ClientActivate(HawkNetReader reader, HawkRPCInfo info)
    {
        Animator animator = GetComponent<Animator>();

        if (animator)
        {
            animator.SetTrigger("tActivate");
        }
    }
}
