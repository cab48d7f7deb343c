/*
 * Counts hits from a hand tool of the allowed type and, after the configured number of hits, asks
 * the server to apply completion variables. Each counted hit also sends its first contact point to
 * the server over an unreliable RPC. The server plays a randomly chosen particle prefab at that
 * point when the requirement holds. Completion is further gated on players being inside the radius
 * and the requirement being met.
 */
using HawkNetworking;
using UnityEngine;

public class MissionCommonComponentHandTool : HawkNetworkSubBehaviour
{
    // RPCs
    private byte RPC_CLIENT_COMPLETE;
    private byte RPC_CLIENT_PLAY_FX;

    // Unity Inspector
    [SerializeField]
    private byte requiredHits = 3;
    [SerializeField]
    private MissionCommonComponentRequirement requirement;
    [SerializeField]
    private HandTool.HandToolType allowType;

    [SerializeField]
    private BaseParticle[] hitFXPrefabs;
    [SerializeField]
    private SoundRoom soundRoom;

    [SerializeField]
    private PlayerControllersRadius controllerRadius;

    [SerializeField]
    private MissionCommonVarSetter[] completedVars;

    // Local
    private byte currentHit;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_COMPLETE = networkObject.RegisterRPC(ClientComplete, RPCValidateMask.None);
        RPC_CLIENT_PLAY_FX = networkObject.RegisterRPC(ClientPlayFX, RPCValidateMask.None);
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Collisions before the network object exists are ignored and do not count as hits.
        if (networkObject == null)
            return;

        HandTool handTool = collision.collider.GetComponentInParent<HandTool>();
        // The short-circuit keeps TryHit from being called for a tool of the wrong type; a hit
        // counts only when TryHit succeeds.
        if (handTool && handTool.IsToolType(allowType) && handTool.TryHit())
        {
            if (++currentHit >= requiredHits)
            {
                currentHit = 0;

                networkObject.SendRPC(RPC_CLIENT_COMPLETE, RPCRecievers.Server);
            }

            // A collision may report zero contacts; the effect is then skipped, but the hit still
            // counts.
            if (collision.contactCount > 0)
            {
                ContactPoint point = collision.GetContact(0);
                networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_FX, RPCRecievers.Server, point.point);
            }
        }
    }

    private void ClientPlayFX(HawkNetReader reader, HawkRPCInfo info)
    {
        // No requirement assigned means no gate.
        if (requirement && !requirement.IsRequirementsMet())
            return;

        if (hitFXPrefabs == null || hitFXPrefabs.Length == 0)
            return;

        // The int overload of Random.Range excludes its upper bound, so the index always falls
        // inside the array.
        int index = Random.Range(0, hitFXPrefabs.Length);
        BaseParticle particlePrefab = hitFXPrefabs[index];

        if (!particlePrefab)
            return;

        UnitySingleton<ParticleManager>.Instance.PopPlayPush(particlePrefab, reader.ReadVector3(), Quaternion.identity, 1.0f, soundRoom);
    }

    private void ClientComplete(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!controllerRadius.HasControllers(true))
            return;

        if (requirement && !requirement.IsRequirementsMet())
            return;

        if (completedVars != null)
        {
            foreach (var completedVar in completedVars)
            {
                completedVar.Apply(true);
            }
        }
    }
}
