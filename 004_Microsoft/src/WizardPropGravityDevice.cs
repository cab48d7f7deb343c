/*
 * A grabbable prop that turns a gravity area, an active look and a particle on while held, and
 * back off when released. Grab and release each send the new state by RPC to all receivers, and
 * ClientSetActivated applies it on every machine.
 */
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;

public class WizardPropGravityDevice : HawkNetworkSubBehaviour, IGrabInteract, IModGrabbable
{
    [SerializeField] private BaseGravityArea gravityArea;
    [SerializeField] private GameObject activated = null;
    [SerializeField] private GameObject deactivated = null;
    [SerializeField] private BaseParticle grabbedFX = null;

    private DynamicObject dynamicObject = null;

    private byte RPC_CLIENT_SET_ACTIVATED;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Registered with the Owner validation mask; the returned id is what the grab and release
        // handlers send.
        RPC_CLIENT_SET_ACTIVATED = networkObject.RegisterRPC(ClientSetActivated, RPCValidateMask.Owner);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        dynamicObject = GetComponent<DynamicObject>();
    }

    public bool IsGrabbable()
    {
        // The prop is grabbable only after NetworkStart has found the DynamicObject, and only
        // while nobody holds it.
        return networkObject != null && dynamicObject && !dynamicObject.HasGrabbers();
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // activate     
        networkObject.SendRPC(RPC_CLIENT_SET_ACTIVATED, true, RPCRecievers.All, true);
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // deactivate
        networkObject.SendRPC(RPC_CLIENT_SET_ACTIVATED, true, RPCRecievers.All, false);
    }

    private void ClientSetActivated(HawkNetReader reader, HawkRPCInfo info)
    {
        bool activeFlag = reader.ReadBoolean();

        if(activated)
        {
            activated.SetActive(activeFlag);
        }

        if(grabbedFX)
        {
            grabbedFX.SetPlaying(activeFlag);
        }

        if(deactivated)
        {
            // The deactivated object always shows the opposite state.
            deactivated.SetActive(!activeFlag);
        }

        if(gravityArea)
        {
            gravityArea.gameObject.SetActive(activeFlag);
        }
    }
}
