/*
 * Turns a hat-interactor activation into a toggle. On the server, the sibling
 * AncientTrialHatInteractor's onServerActivated sends an RPC to all receivers. Each receiver fires
 * the Animator trigger tActivate, and AnimationEvent_Activate then toggles the IWobblySetBool
 * found by GUID.
 */
using System;
using UnityEngine;

public class AncientTrialBeamPillarWobblySetBoolToggle : HawkNetworking.HawkNetworkBehaviour
{
    [SerializeField] private string wobblySetBoolGuidStr;

    private byte RPC_CLIENT_ACTIVATE;
    
    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ACTIVATE = networkObject.RegisterRPC(ClientActivate);
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Subscribes at network start, so the interactor must already be on this GameObject; the
        // handler only sends when this side is the server.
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
    /// Toggles locally, with no RPC; an unparseable GUID, no matching component, or no
    /// IWobblySetBool each leave things untouched.
    /// </summary>
    public void AnimationEvent_Activate()
    {
        if (Guid.TryParse(wobblySetBoolGuidStr, out Guid guid))
        {
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);

            if (guidComponent)
            {
                IWobblySetBool wobblySetBool = guidComponent.GetComponent<IWobblySetBool>();

                if (wobblySetBool != null)
                {
                    wobblySetBool.Toggle();
                    return;
                }
            }
        }
    }

    private void ClientActivate(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        Animator animator = GetComponent<Animator>();

        if (animator)
        {
            animator.SetTrigger("tActivate");
        }
    }
}
