/*
 * Marks a body as a ground impactor. It holds its impact points, its type flags and its rigidbody
 * for MeshGroundDisplacement to sample. It also tracks which grounds it is currently denting.
 * Start fires when the first ground is added. Finish fires 0.3 seconds after the last ground is
 * removed, if none was added again. The server sends state changes to clients through a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HawkNetworking;

[Serializable]
public class MeshGroundImpactor
{
    /// <summary>
    /// The point whose position is projected onto the ground. Its impactScale multiplies the dented
    /// disc's size.
    /// </summary>
    public Transform transform;
    [Range(1, 10)]
    public int impactScale = 1;
}

public class MeshGroundDisplacementImpactor : HawkNetworkSubBehaviour
{
    private const float TerrainScale = 0.08f;
    private const float ServerImpactUpdateInterval = 2f;

    private byte RPC_CLIENT_START_FINISH_IMPACT;

    public Action onStartedGroundImpact;
    public Action onFinishedGroundImpact;

    [SerializeField]
    private MeshGroundImpactorType impactorType = MeshGroundImpactorType.None;
    [SerializeField]
    private MeshGroundImpactor[] impactors = null;

    private Rigidbody rigidbody;
    /// <summary>
    /// Grounds that reported a successful impact and have not yet been removed.
    /// </summary>
    private List<MeshGroundDisplacement> impactingGrounds = new List<MeshGroundDisplacement>();
    private Coroutine finishedImpactCoroutine = null;
    private WaitForSeconds finishedImpactDelay = new WaitForSeconds(0.3f);

    private bool bImpacting = false;
    private bool bServerLastSyncedImpacting;
    private float lastSyncedImpactTime = 0f;
    private Coroutine serverUpdateImpactingCoroutine;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        // The RPC is registered with the owner validation mask.
        RPC_CLIENT_START_FINISH_IMPACT = networkObject.RegisterRPC(ClientStartFinishImpact, RPCValidateMask.Owner);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // The rigidbody may be on this object or on a parent.
        rigidbody = gameObject.GetComponentElseParent<Rigidbody>();
    }

    /// <summary>
    /// Sends the impacting flag to all peers, only on the server and only when it differs from the
    /// last value sent. If the last send was under ServerImpactUpdateInterval ago, it waits one
    /// frame before sending.
    /// </summary>
    private IEnumerator ServerUpdateImpacting()
    {
        if (bImpacting == bServerLastSyncedImpacting)
            yield break;

        if (!networkObject.IsServer())
            yield break;

        if (Time.time - lastSyncedImpactTime < ServerImpactUpdateInterval)
            yield return null;

        lastSyncedImpactTime = Time.time;
        bServerLastSyncedImpacting = bImpacting;

        networkObject.SendRPC(RPC_CLIENT_START_FINISH_IMPACT, RPCRecievers.All, bImpacting);
    }

    private void OnStartedGroundImpact()
    {
        bImpacting = true;
        onStartedGroundImpact?.Invoke();
    }

    private void OnFinishedGroundImpact()
    {
        bImpacting = false;
        onFinishedGroundImpact?.Invoke();
    }

    /// <summary>
    /// Only a newly added ground counts. A pending finish is cancelled. The start callback fires
    /// only on the change from zero grounds to one.
    /// </summary>
    public void StartGroundImpact(MeshGroundDisplacement groundDisplacement)
    {
        if (!impactingGrounds.Contains(groundDisplacement))
        {
            impactingGrounds.Add(groundDisplacement);

            if (finishedImpactCoroutine != null)
                StopCoroutine(finishedImpactCoroutine);

            if (impactingGrounds.Count == 1)
                OnStartedGroundImpact();

            if (serverUpdateImpactingCoroutine != null)
                StopCoroutine(serverUpdateImpactingCoroutine);
            serverUpdateImpactingCoroutine = StartCoroutine(ServerUpdateImpacting());
        }
    }

    /// <summary>
    /// When the last ground is removed, the finish is delayed, so short gaps between impacts do not
    /// toggle the state.
    /// </summary>
    public void StopGroundImpact(MeshGroundDisplacement groundDisplacement)
    {
        if (impactingGrounds.RemoveSwapBack(groundDisplacement) && impactingGrounds.Count == 0)
        {
            if (finishedImpactCoroutine != null)
                StopCoroutine(finishedImpactCoroutine);
            finishedImpactCoroutine = StartCoroutine(StopGroundImpact_Coroutine());
        }
    }

    private IEnumerator StopGroundImpact_Coroutine()
    {
        yield return finishedImpactDelay;

        // Checks again after the delay, because a ground may have been added meanwhile.
        if (impactingGrounds.Count == 0)
            OnFinishedGroundImpact();

        if (serverUpdateImpactingCoroutine != null)
            StopCoroutine(serverUpdateImpactingCoroutine);
        serverUpdateImpactingCoroutine = StartCoroutine(ServerUpdateImpacting());
    }

    private void ClientStartFinishImpact(HawkNetReader reader, HawkRPCInfo info)
    {
        if (reader.ReadBoolean())
            OnStartedGroundImpact();
        else
            OnFinishedGroundImpact();
    }

    public MeshGroundImpactor[] GetImpactors()
    {
        return impactors;
    }

    public MeshGroundImpactorType GetImpactorType()
    {
        return impactorType;
    }

    public Rigidbody GetRigidbody()
    {
        return rigidbody;
    }

    public bool IsImpacting()
    {
        return bImpacting;
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.yellow;
        if (impactors != null)
        {
            for (int i = 0; i < impactors.Length; i++)
            {
                MeshGroundImpactor impactor = impactors[i];
                if (impactor != null)
                {
                    if (impactor.transform)
                        Gizmos.DrawWireSphere(impactor.transform.position, (MeshGroundDisplacement.ImpactArea * impactor.impactScale) * TerrainScale);
                }
            }
        }
    }
}
