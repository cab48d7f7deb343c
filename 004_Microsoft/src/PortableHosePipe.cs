/*
 * Tracks the tank's fuel on the server. ServerSetDeployed starts a coroutine that drains the tank
 * while deployed and undeploys when it runs dry, and ServerRefuel starts one that fills it to
 * maxFuel. Only the deployed and interactable flags are sent to clients; fuel is not sent.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// A carried hose with its own water tank. Deployed, it drains the tank; a filler docks it,
/// makes it non-interactable and refills it. The server owns the state and tells the clients.
/// </summary>
public class PortableHosePipe : HawkNetworkSubBehaviour
{
    [SerializeField]
    private float maxFuel = 1.0f;

    [SerializeField]
    private float fuelUsedPerSecond = 0.05f;

    private byte RPC_CLIENT_SET_STATE;

    private float fuel;
    private bool bDeployed;
    private bool bInteractable = true;
    private Coroutine serverDeploymentCoroutine;

    private void Awake()
    {
        fuel = maxFuel;
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_STATE = networkObject.RegisterRPC(ClientSetState, RPCValidateMask.Server);
    }

    public bool IsAllowedToGoInFiller()
    {
        return bInteractable;
    }

    public bool IsFullyFueled()
    {
        return fuel >= maxFuel;
    }

    public void ServerSetDeployed(bool b)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        bDeployed = b;
        // Only one drain coroutine runs at a time; undeploying needs no stop call, because the
        // loop sees bDeployed false on its next frame and ends.
        if (bDeployed && serverDeploymentCoroutine == null)
        {
            serverDeploymentCoroutine = StartCoroutine(ServerDeploymentProcess());
        }
        ServerSendState();
    }

    public void ServerSetInteractable(bool b)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        bInteractable = b;
        ServerSendState();
    }

    public void ServerStopDeploymentProcess()
    {
        if (serverDeploymentCoroutine != null)
        {
            StopCoroutine(serverDeploymentCoroutine);
            serverDeploymentCoroutine = null;
        }
    }

    /// <summary>
    /// Server: fills the tank; an empty tank takes timeForFullRefuel seconds. The caller may wait
    /// on or stop the returned coroutine.
    /// </summary>
    public Coroutine ServerRefuel(float timeForFullRefuel)
    {
        if (networkObject == null || !networkObject.IsServer() || IsFullyFueled())
        {
            return null;
        }
        return StartCoroutine(ServerRefuelProcess(timeForFullRefuel));
    }

    private IEnumerator ServerRefuelProcess(float timeForFullRefuel)
    {
        while (fuel < maxFuel)
        {
            yield return null;
            // Each frame adds that frame's share of a full tank: with maxFuel 1 and 4 seconds for
            // a full refuel, a tank at 0.5 takes 2 seconds. A time of 0 or less fills the tank
            // after one frame.
            fuel = timeForFullRefuel > 0.0f ? Mathf.Min(maxFuel, fuel + maxFuel * Time.deltaTime / timeForFullRefuel) : maxFuel;
        }
    }

    private IEnumerator ServerDeploymentProcess()
    {
        while (bDeployed && fuel > 0.0f)
        {
            yield return null;
            // With the defaults, a full tank of 1.0 used at 0.05 per second lasts 20 seconds
            // deployed.
            fuel = Mathf.Max(0.0f, fuel - fuelUsedPerSecond * Time.deltaTime);
        }

        serverDeploymentCoroutine = null;
        // Reached only by running dry while still deployed, which undeploys the hose and tells
        // clients; if bDeployed had already gone false, that state was sent at the time.
        if (bDeployed)
        {
            ServerSetDeployed(false);
        }
    }

    private void ServerSendState()
    {
        networkObject.SendRPC(RPC_CLIENT_SET_STATE, true, RPCRecievers.OthersBuffered, bDeployed, bInteractable);
    }

    private void ClientSetState(HawkNetReader reader, HawkRPCInfo info)
    {
        bDeployed = reader.ReadBoolean();
        bInteractable = reader.ReadBoolean();
    }
}
