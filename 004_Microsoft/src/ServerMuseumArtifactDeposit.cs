/*
 * Server-side deposit point that turns an artifact entering a trigger into a confirmed find. When
 * an artifact enters, the nearby players are recorded against the artifact's network ID. Each of
 * them is asked over RPC to mark the artifact found on its owner's client. A client that succeeds
 * replies, and the server checks that the sender owns that player and that the player was
 * recorded. It then destroys the artifact after a delay and tells every client to hide it. The
 * record for an artifact lasts two seconds; confirmations arriving later are ignored, and the
 * artifact can then be checked again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ServerMuseumArtifactDeposit : HawkNetworking.HawkNetworkBehaviour
{
    /// <summary>
    /// RPC ids are assigned in RegisterRPCs, which must have run before any SendRPC that uses them.
    /// </summary>
    private byte RPC_CLIENT_CHECK;
    private byte RPC_SERVER_CONFIRM;
    private byte RPC_CLIENT_SET_ACTIVE;

    [SerializeField]
    private ColliderTriggerEvent depositTrigger;
    [SerializeField]
    private float playerRadius = 20.0f;

    /// <summary>
    /// Maps an artifact's network ID to the players asked to confirm it. An entry exists only while
    /// a check is pending, and it also blocks a second check for the same artifact.
    /// </summary>
    private Dictionary<uint, List<PlayerController>> checkingArtifacts = new Dictionary<uint, List<PlayerController>>();
    private MuseumArtifact previousChecked;
    private float timeSincePreviousCheck;

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (depositTrigger)
        {
            depositTrigger.onTriggerEnter.AddListener(OnDepositTriggerEnter);
        }
    }

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_CHECK = networkObject.RegisterRPC(ClientCheck);
        RPC_SERVER_CONFIRM = networkObject.RegisterRPC(ServerConfirm);
        RPC_CLIENT_SET_ACTIVE = networkObject.RegisterRPC(ClientSetActive);
    }

    private void OnDepositTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        MuseumArtifact museumArtifact = collider.GetComponentElseParent<MuseumArtifact>();
        if (museumArtifact)
        {
            // Ignores repeat enters of the same artifact less than 0.2 seconds apart. An enter at
            // 1.00 s followed by one at 1.15 s is dropped; one at 1.25 s goes on to the
            // pending-check test below.
            if (previousChecked == museumArtifact && Time.time - timeSincePreviousCheck < 0.2f)
            {
                return;
            }

            previousChecked = museumArtifact;
            timeSincePreviousCheck = Time.time;

            HawkNetworking.HawkNetworkBehaviour networkBehaviour = museumArtifact.GetComponent<HawkNetworking.HawkNetworkBehaviour>();
            if (networkBehaviour && networkBehaviour.networkObject != null)
            {
                uint networkid = networkBehaviour.networkObject.GetNetworkID();
                if (!checkingArtifacts.ContainsKey(networkid))
                {
                    // Players are gathered around the deposit, not around the artifact, using the
                    // serialized radius.
                    List<PlayerController> localControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, playerRadius, false);
                    if (localControllers != null)
                    {
                        checkingArtifacts.Add(networkid, localControllers);

                        // The list passed here is the same instance stored in the dictionary, so
                        // the confirm handler checks against exactly these players.
                        StartCoroutine(Check(networkid, localControllers));
                    }
                }
            }
        }
    }

    private IEnumerator Check(uint networkid, List<PlayerController> controllers)
    {
        for (int i = 0; i < controllers.Count; ++i)
        {
            if (controllers[i])
            {
                // Each request goes only to the owner of that player controller. It carries the
                // player's network ID and then the artifact's, the order ClientCheck reads them.
                networkObject.SendRPC(RPC_CLIENT_CHECK, controllers[i].networkObject.GetOwner(), controllers[i].networkObject.GetNetworkID(), networkid);
            }
        }

        // After two seconds the pending entry is dropped whether or not a confirmation came; if a
        // confirm already removed it, Remove does nothing.
        yield return new WaitForSeconds(2.0f);

        checkingArtifacts.Remove(networkid);
    }

    // On Server
    private void ServerConfirm(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // Clients receiving this call return, so only the server acts on a confirmation.
        if (!networkObject.IsServer())
        {
            return;
        }

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        uint netWorkIDArtifact = reader.ReadUInt32();

        // The sender must own the player it names, and that player must be among those recorded
        // for this artifact, before anything is destroyed.
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            if (checkingArtifacts.TryGetValue(netWorkIDArtifact, out List<PlayerController> controllers))
            {
                if (controllers.Contains(playerController))
                {
                    HawkNetworking.HawkNetworkBehaviour networkBehaviour = HawkNetworking.HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(netWorkIDArtifact);
                    if (networkBehaviour)
                    {
                        // Destruction is delayed by two seconds, while every client is told at
                        // once to deactivate the object, so it disappears immediately for all
                        // players.
                        networkBehaviour.networkObject.Destroy(2.0f);
                        networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE, HawkNetworking.RPCRecievers.All, netWorkIDArtifact, false);
                    }

                    // Removing the entry here makes later confirms from other players for the same
                    // artifact fail the lookup, so only the first confirm acts.
                    checkingArtifacts.Remove(netWorkIDArtifact);
                }
            }
        }
    }

    // On Client
    private void ClientCheck(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        uint netWorkIDArtifact = reader.ReadUInt32();

        if (playerController)
        {
            HawkNetworking.HawkNetworkBehaviour networkBehaviour = HawkNetworking.HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(netWorkIDArtifact);
            if (networkBehaviour)
            {
                MuseumArtifact museumArtifact = networkBehaviour.GetComponent<MuseumArtifact>();
                // The reply is sent only if the local mission accepted the find; SetFound is false
                // when the artifact has no linked museum mission.
                if (museumArtifact && museumArtifact.SetFound(true))
                {
                    networkObject.SendRPC(RPC_SERVER_CONFIRM, HawkNetworking.RPCRecievers.Server, playerController.networkObject.GetNetworkID(), netWorkIDArtifact);
                }
            }
        }
    }

    // On Client
    private void ClientSetActive(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        uint artifactNetworkID = reader.ReadUInt32();
        HawkNetworking.HawkNetworkBehaviour networkBehaviour = HawkNetworking.HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(artifactNetworkID);
        if (networkBehaviour)
        {
            // The active flag is read after the ID, matching the order the server wrote them, and
            // only when the object is found locally.
            networkBehaviour.gameObject.SetActive(reader.ReadBoolean());
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(transform.position, playerRadius);
    }
}
