/*
 * Seats a networked NPC on a vehicle seat and keeps that assignment in sync across peers. On the
 * server, AttachToVehicleSeat records the vehicle, the enter/exit interact and the seat, then
 * sends the vehicle network ID, the enter/exit object's name and the seat index to the other
 * peers. A client that starts later asks the server and receives the same RPC addressed only to
 * it. ClientAttachNPCVehicle waits for the vehicle to exist locally, finds the enter/exit object
 * by name and attaches without animation. LateUpdate keeps the NPC pinned to its seat, and
 * ReplaceWithSpawnedDynamicNPC swaps the NPC for a short-lived spawned prefab wearing the same
 * clothes.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerNPCController))]
public class PlayerNPCVehicle : HawkNetworkSubBehaviour
{
    /// <summary>
    /// RPC ids returned by RegisterRPC; the client attach RPC is registered with
    /// RPCValidateMask.Server.
    /// </summary>
    private byte RPC_CLIENT_ATTACH_NPC_VEHICLE;
    private byte RPC_SERVER_REQUEST_ATTACH_NPC_VEHICLE;

    [SerializeField] private Transform bottomSitdownTransform = default;
    [SerializeField] private PlayerSeat npcSeat = default;

    /// <summary>
    /// World-space vector from bottomSitdownTransform to the root. Adding it to a seat position
    /// puts the sitdown point on the seat: root (0,1,0) and sitdown (0,0.4,0) give (0,0.6,0).
    /// </summary>
    private Vector3 localOffset;
    private PlayerNPCController playerNPCController;

    private PlayerVehicle npcVehicle;
    private ActionEnterExitInteract actionEnterExitInteract;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ATTACH_NPC_VEHICLE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientAttachNPCVehicle), RPCValidateMask.Server);
        RPC_SERVER_REQUEST_ATTACH_NPC_VEHICLE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ServerRequestAttachNPCVehicle));
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        playerNPCController = GetComponent<PlayerNPCController>();
        // Captured before any placement, while the sitdown transform still sits in its authored
        // place relative to the root.
        localOffset = transform.position - bottomSitdownTransform.position;

        // Only non-server peers actually send the request; on the server this call does nothing.
        ClientRequestAttachNPCVehicle();

        // A seat assigned in the inspector starts the sitting animation immediately.
        if (npcSeat)
        {
            AttachSeatAnimation(true);
        }
    }

    private void LateUpdate()
    {
        // Runs every frame; with no seat the transform is left alone.
        PlaceOnSeat(npcSeat);
    }

    public void PlaceOnSeat(PlayerSeat seat, bool bCalculateLocalOffset = false)
    {
        // Re-measures the offset from the current pose when the caller asks, for example after the
        // NPC's pose has changed.
        if (bCalculateLocalOffset)
        {
            localOffset = transform.position - bottomSitdownTransform.position;
        }
        if (seat)
        {
            // The offset is added in world space and is not rotated by the seat's rotation.
            transform.position = seat.transform.position + localOffset;
            transform.rotation = seat.transform.rotation;
        }
    }

    #region Network
    public void AttachToVehicleSeat(PlayerVehicle playerVehicle, ActionEnterExitInteract actionEnterExitInteract, int seatIndex, bool bPlayAnimation)
    {
        // Any missing vehicle, interact or controller, or an out-of-range seat index, silently
        // aborts the attach.
        if (!playerVehicle || !actionEnterExitInteract)
        {
            return;
        }

        if(seatIndex < 0 || seatIndex >= actionEnterExitInteract.GetSeatCount())
        {
            return;
        }

        if (!playerNPCController)
        {
            return;
        }

        gameObject.layer = playerVehicle.gameObject.layer;

        // The network object is taken from the controller, so the server broadcast and the RPCs
        // use the controller's object.
        networkObject = playerNPCController.networkObject;
        if (networkObject == null)
        {
            Debug.LogError("NetworkObject is null!!", gameObject);
            return;
        }

        this.actionEnterExitInteract = actionEnterExitInteract;
        npcVehicle = playerVehicle;
        npcSeat = actionEnterExitInteract.GetSeat(seatIndex);

        // Only the server broadcasts; clients reach this from the RPC and just apply the state
        // locally.
        if (networkObject.IsServer())
        {
            uint vehicleNetworkID = playerVehicle.networkObject.GetNetworkID();
            var vehicleEnterExitName = actionEnterExitInteract.gameObject.name;

            // Others excludes the server itself; the seat index travels as a single byte.
            networkObject.SendRPC(RPC_CLIENT_ATTACH_NPC_VEHICLE, RPCRecievers.Others, vehicleNetworkID, vehicleEnterExitName, (byte)seatIndex);
        }

        // Called with true on the server, while the RPC path passes false.
        AttachSeatAnimation(bPlayAnimation);
    }

    private void AttachSeatAnimation(bool bPlayAnimation)
    {
        if (bPlayAnimation && npcSeat)
        {
            NPCAnimation animation = new NPCAnimation();
            animation.Set(npcSeat);

            var playerNPCController = GetPlayerNPCController();
            if (playerNPCController)
            {
                playerNPCController.SetAnimation(animation, true, false);
            }
        }
    }

    /// <summary>
    /// Spawns the replacement only when the content manager is loaded and the prefab, vehicle
    /// component, customizer, active seat and exit transform all exist. Either way, any non-null
    /// NPC has its network object destroyed.
    /// </summary>
    public static void ReplaceWithSpawnedDynamicNPC(PlayerNPCController npc)
    {
        if (npc)
        {
            if (UnitySingleton<PersistentContentManager>.Instance && UnitySingleton<PersistentContentManager>.Instance.IsLoaded())
            {
                DynamicObject prefabNPCVehicle = UnitySingleton<PersistentContentManager>.Instance.GetNPCDynamicVehiclePrefab();
                if (prefabNPCVehicle)
                {
                    PlayerNPCVehicle playerNPCVehicle = npc.GetComponent<PlayerNPCVehicle>();
                    if (playerNPCVehicle)
                    {
                        CharacterCustomize characterCustomize = playerNPCVehicle.GetComponent<CharacterCustomize>();
                        if (characterCustomize)
                        {
                            PlayerSeat activeSeat = playerNPCVehicle.GetActiveSeat();
                            if (activeSeat)
                            {
                                Transform exitSeat = activeSeat.GetSeatExitTransform();
                                if (exitSeat)
                                {
                                    // The clothes are read before spawning and applied inside the
                                    // spawn callback to the new instance.
                                    PlayerClothesData clothesData = characterCustomize.GetClothesData();
                                    NetworkPrefab.SpawnNetworkPrefab(prefabNPCVehicle.gameObject, (s) =>
                                    {
                                        if (s)
                                        {
                                            Rigidbody rigidbodyNetworkPrefab = s.GetComponent<Rigidbody>();
                                            if (rigidbodyNetworkPrefab)
                                            {
                                                // A velocity-change torque of 10 on each axis sets
                                                // the spawned body spinning at once, whatever its
                                                // mass.
                                                rigidbodyNetworkPrefab.AddTorque(Vector3.one * 10, ForceMode.VelocityChange);
                                            }

                                            CharacterCustomize characterCustomizeNetworkPrefab = s.GetComponent<CharacterCustomize>();
                                            if (characterCustomizeNetworkPrefab)
                                            {
                                                characterCustomizeNetworkPrefab.SetClothesData(clothesData);
                                            }

                                            // The spawned copy is handed to VanishAndDestroy with
                                            // 5 as its argument, so it does not persist.
                                            VanishComponent.VanishAndDestroy(s.gameObject, 5);
                                        }
                                    }, exitSeat.position, exitSeat.rotation, null, true, false, bCheckChunk: true);
                                }
                            }
                        }
                    }
                }
            }

            // Runs even when no replacement was spawned.
            npc.networkObject.Destroy();
        }
    }

    private void ClientRequestAttachNPCVehicle()
    {
        // A null network object or the server itself sends no request.
        if (networkObject == null || networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_SERVER_REQUEST_ATTACH_NPC_VEHICLE, RPCRecievers.Server);
    }

    private void ClientAttachNPCVehicle(HawkNetReader reader, HawkRPCInfo info)
    {
        var vehicleNetworkID = reader.ReadUInt32();
        var enterExitName = reader.ReadString();
        byte seatIndex = reader.ReadByte();

        // The vehicle may not yet exist on this client, so the attach waits in a coroutine until
        // its network object becomes available.
        NetworkCoroutine.Instance.StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerVehicle>(vehicleNetworkID, (x) =>
        {
            GameObject enterExitObject = null;

            if (x)
            {
                // The enter/exit object is either the vehicle root itself or a child found by name
                // through Transform.Find.
                if (x.gameObject.name == enterExitName)
                {
                    enterExitObject = x.gameObject;
                }
                else
                {
                    var enterExit = x.transform.Find(enterExitName);
                    if (enterExit)
                    {
                        enterExitObject = enterExit.gameObject;
                    }
                }

                if (enterExitObject)
                {
                    ActionEnterExitInteract enterExitInteract = enterExitObject.GetComponent<ActionEnterExitInteract>();
                    if (enterExitInteract)
                    {
                        // false skips the sitting animation for this synced attach.
                        AttachToVehicleSeat(x, enterExitInteract, seatIndex, false);
                    }
                }
            }
        }));
    }

    private void ServerRequestAttachNPCVehicle(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server replies only if it holds a full seat assignment; otherwise the requesting
        // client receives nothing.
        if (npcSeat && npcVehicle && actionEnterExitInteract)
        {
            var seat = actionEnterExitInteract.GetSeatIndex(npcSeat);
            uint vehicleNetworkID = npcVehicle.networkObject.GetNetworkID();
            var vehicleEnterExitName = actionEnterExitInteract.gameObject.name;

            // Sent to info.sender alone, so only the requesting client receives the current seat.
            networkObject.SendRPC(RPC_CLIENT_ATTACH_NPC_VEHICLE, info.sender, vehicleNetworkID, vehicleEnterExitName, (byte)seat);
        }
    }
    #endregion

    public PlayerNPCController GetPlayerNPCController()
    {
        return playerNPCController;
    }

    public PlayerSeat GetActiveSeat()
    {
        return npcSeat;
    }
}
