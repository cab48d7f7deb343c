/*
 * Activation is decided on the server. The hat interactor's permission check passes only while the
 * pillar is off. Its server callback turns the pillar on and replicates that through a buffered
 * RPC. It then parses the stored GUID, finds the centre pillar through the GUID manager and
 * registers this pillar there. Clients only apply the received flag to their local Animator.
 */
using System;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Side pillar of the beam trial: activated by the hat's beam (once, while off), it turns on and
/// hooks itself into the centre pillar found by GUID, which checks the order of the pillar types.
/// </summary>
[RequireComponent(typeof(AncientTrialHatInteractor))]
public class AncientTrialBeamPillar : HawkNetworkBehaviour
{
    private static readonly int AnimatorOnID = Animator.StringToHash("bOn");

    [SerializeField] private AncientTrialBeamPillarType pillarType;
    [SerializeField] private string mainPillarGUIDStr;

    private byte RPC_CLIENT_SET_ON;
    private bool bOn;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // SetOn sends on the returned id; the Server mask limits which sender this handler
        // accepts.
        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn, RPCValidateMask.Server);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        AncientTrialHatInteractor interactor = GetComponent<AncientTrialHatInteractor>();
        interactor.onServerActivated += OnServerActivated;
        interactor.isAllowedToActivate.AddCallback(IsAllowedToActivate);
    }

    private bool IsAllowedToActivate(AncientTrialHatInteractor interactor)
    {
        return !bOn;
    }

    private void OnServerActivated(AncientTrialHatInteractor interactor)
    {
        // Rechecked here, so an activation on a client, or a second one that slips past
        // IsAllowedToActivate, does nothing.
        if (networkObject == null || !networkObject.IsServer() || bOn)
        {
            return;
        }

        SetOn(true);

        // An empty or unparsable GUID string, or a GUID with no component or no centre pillar
        // behind it, leaves this pillar on but not hooked in.
        if (Guid.TryParse(mainPillarGUIDStr, out Guid guid))
        {
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
            AncientTrialBeamPillarMain mainPillar = guidComponent ? guidComponent.GetComponent<AncientTrialBeamPillarMain>() : null;
            if (mainPillar)
            {
                mainPillar.AddHookedStage(this);
            }
        }
    }

    /// <summary>
    /// Server: turns the pillar on or off on every peer.
    /// </summary>
    public void SetOn(bool bOn)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        SetOn_Internal(bOn);
        // The server applied the state locally above; OthersBuffered delivers it to the other
        // peers, and buffering also covers peers that join later.
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.OthersBuffered, bOn);
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        SetOn_Internal(reader.ReadBoolean());
    }

    private void SetOn_Internal(bool bOn)
    {
        this.bOn = bOn;
        // The Animator is looked up on every call, and a pillar without one still keeps the flag.
        Animator animator = GetComponent<Animator>();
        if (animator)
        {
            animator.SetBool(AnimatorOnID, bOn);
        }
    }

    public AncientTrialBeamPillarType GetPillarType()
    {
        return pillarType;
    }
}
