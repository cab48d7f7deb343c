/*
 * A grabbable dud that plays a particle once, when the last hand holding it lets go. The server
 * triggers it and mirrors the effect to the other peers by RPC. Grabbing the original world object
 * forces a replacement and is not counted.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using ModWobblyLife;

[DisallowMultipleComponent]
public class BombDud : HawkNetworking.HawkNetworkSubBehaviour, IGrabInteract, IModGrabbable
{
    private byte RPC_CLIENT_TRIGGER_DUD;

    [SerializeField]
    private BaseParticle baseParticle;

    #region HawkNetworkBehaviour
    #region RegisterRPCs
    public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_TRIGGER_DUD = networkObject.RegisterRPC(ClientTriggerDud);
    }
    #endregion
    #endregion

    void Trigger()
    {
        if (bTriggered || networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        networkObject.SendRPC(RPC_CLIENT_TRIGGER_DUD, HawkNetworking.RPCRecievers.Others);
        Trigger_Internal();
    }
    void Trigger_Internal()
    {
        bTriggered = true;
        if (baseParticle)
        {
            baseParticle.Play();
        }
    }

    int holdingCount;
    bool bTriggered;

	public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
	{
        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        // Original objects are swapped out on grab, so holds on them are counted neither here nor
        // on release.
        if(worldDynamicObject && worldDynamicObject.IsOrignalObject())
		{
            worldDynamicObject.ForceReplacement();
            return;
		}
        holdingCount++;
    }

	public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
	{
        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
        {
            return;
        }
        holdingCount--;
        // With two hands holding it, the first release leaves the count at 1 and only the second
        // one triggers; Trigger does nothing off the server or after the first time.
        if (holdingCount <= 0)
		{
            Trigger();
        }
    }

    #region RPC
    void ClientTriggerDud(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        Trigger_Internal();
    }
    #endregion
    public bool IsGrabbable()
    {
        return true;
    }
}
