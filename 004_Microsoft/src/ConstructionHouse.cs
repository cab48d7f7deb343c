/*
 * Drives a networked house through three modes (none, construction and destruction) by enabling
 * one of three child transforms. On the server it also resets that mode's pieces and clears the
 * build area. The server changes mode through ServerSetCurrentMode, applies it locally and sends
 * the mode byte to clients, which apply the same visual switch in ClientSetCurrentMode. A mode
 * requested before the network object starts is kept in serverPendCurrentMode and applied in
 * NetworkStart. Child construction pieces and destructables report back through events, and the
 * house raises its stage-complete actions when every piece of the current mode is done.
 */
using HawkNetworking;
using System;
using UnityEngine;

public class ConstructionHouse : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC id assigned at registration; it must be registered before any ServerSetCurrentMode call
    /// sends it.
    /// </summary>
    private byte RPC_CLIENT_SET_CURRENTMODE;

    /// <summary>
    /// Raised locally when a destructable reports destruction during destruction mode and none
    /// remain undestroyed.
    /// </summary>
    public Action<ConstructionHouse> onDestructionStageComplete;
    public Action<ConstructionHouse> onConstructionStageComplete;

    [SerializeField]
    private Transform constructionTransform;

    [SerializeField]
    private Transform destructionTransform;

    [SerializeField]
    private Transform noneTransform;

    [SerializeField]
    private BoxBounds itemRemoverBounds;

    [SerializeField]
    private PlayerCharacterSpawnPoint[] respawnPoints;

    private ConstructionHouseMode currentMode;
    /// <summary>
    /// Last mode requested on the server, recorded even when the network object is not ready yet so
    /// NetworkStart can apply it.
    /// </summary>
    private ConstructionHouseMode serverPendCurrentMode;
    /// <summary>
    /// Filled in NetworkStart, including inactive children; null before that, which the reset loops
    /// and completion checks guard against.
    /// </summary>
    private ConstructionPiece[] constructionPieces = null;
    private ConstructionDestructable[] destructables = null;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_CURRENTMODE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientSetCurrentMode));
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Inactive children are included so pieces under a currently disabled mode transform are
        // found and subscribed too.
        constructionPieces = GetComponentsInChildren<ConstructionPiece>(true);
        destructables = GetComponentsInChildren<ConstructionDestructable>(true);

        foreach (var constructionPiece in constructionPieces)
        {
            constructionPiece.onComplete += OnConstructionPieceComplete;
        }

        foreach (var destructablePiece in destructables)
        {
            destructablePiece.onDestructed += OnDestructedPiece;
        }

        // The server prefers a pending request so a mode set before start is broadcast to clients;
        // otherwise each side just applies the current mode locally.
        if (networkObject.IsServer())
        {
            if (serverPendCurrentMode != ConstructionHouseMode.None)
            {
                ServerSetCurrentMode(serverPendCurrentMode);
            }
            else
            {
                SetCurrentMode_Internal(currentMode);
            }
        }
        else
        {
            SetCurrentMode_Internal(currentMode);
        }
    }

    /// <summary>
    /// Checks every destructable, not only the one reported, so the stage fires once the last one
    /// falls; reports outside destruction mode are ignored.
    /// </summary>
    private void OnDestructedPiece(ConstructionDestructable destructablePiece)
    {
        if (currentMode == ConstructionHouseMode.Destruction)
        {
            bool bDestructed = true;
            foreach (var item in destructables)
            {
                if (!item.IsDestructed())
                {
                    bDestructed = false;
                    break;
                }
            }

            if (bDestructed)
            {
                onDestructionStageComplete?.Invoke(this);
            }
        }
    }

    private void OnConstructionPieceComplete(ConstructionPiece constructionPiece)
    {
        if (currentMode == ConstructionHouseMode.Construction)
        {
            bool bComplete = true;
            foreach (var item in constructionPieces)
            {
                if (!item.IsComplete())
                {
                    bComplete = false;
                    break;
                }
            }

            if (bComplete)
            {
                onConstructionStageComplete?.Invoke(this);
            }

            // Apart from the stage event, the server starts the roof sequence on a sibling
            // ConstructionRoofComplete once every piece is complete.
            if (networkObject.IsServer() && IsConstructionComplete())
            {
                var roofComplete = GetComponent<ConstructionRoofComplete>();
                if (roofComplete)
                {
                    roofComplete.ServerSetRoofComplete(true);
                }
            }
        }
    }

    public void ServerSetCurrentMode_None()
    {
        ServerSetCurrentMode(ConstructionHouseMode.None);
    }

    public void ServerSetCurrentMode_Construction()
    {
        ServerSetCurrentMode(ConstructionHouseMode.Construction);
    }

    public void ServerSetCurrentMode_Destruction()
    {
        ServerSetCurrentMode(ConstructionHouseMode.Destruction);
    }

    public void ServerSetCurrentMode(ConstructionHouseMode mode)
    {
        // Stored before the readiness check so a call made before the network object exists is
        // replayed by NetworkStart.
        serverPendCurrentMode = mode;

        if (networkObject == null ||
            networkObject.IsServer() == false)
            return;

        // Repeating the current mode does nothing, so pieces aren't reset and the area isn't
        // cleared again.
        if (currentMode == mode)
        {
            return;
        }

        // Any mode change first clears the roof-complete state, which hides the roof before a new
        // stage begins.
        var roofComplete = GetComponent<ConstructionRoofComplete>();
        if (roofComplete)
        {
            roofComplete.ServerSetRoofComplete(false);
        }

        // Clients get the mode as a byte; the server applies it right after and ignores the RPC in
        // ClientSetCurrentMode.
        networkObject.SendRPC(RPC_CLIENT_SET_CURRENTMODE, true, RPCRecievers.All,
            (byte)mode);

        SetCurrentMode_Internal(mode);
    }

    /// <summary>
    /// Runs on server and clients alike; only the server resets pieces and clears the area. Null
    /// transforms are skipped.
    /// </summary>
    private void SetCurrentMode_Internal(ConstructionHouseMode mode)
    {
        currentMode = mode;

        switch (mode)
        {
            case ConstructionHouseMode.None:
                {
                    if (constructionTransform)
                    {
                        constructionTransform.gameObject.SetActive(false);
                    }
                    if (destructionTransform)
                    {
                        destructionTransform.gameObject.SetActive(false);
                    }
                    if (noneTransform)
                    {
                        noneTransform.gameObject.SetActive(true);
                    }

                    break;
                }
            case ConstructionHouseMode.Construction:
                {
                    // constructionPieces is null if this runs before NetworkStart has gathered
                    // them, in which case nothing is reset.
                    if (networkObject.IsServer() &&
                        constructionPieces != null)
                    {
                        foreach (var item in constructionPieces)
                        {
                            item.ServerReset();
                        }
                    }

                    if (constructionTransform)
                    {
                        constructionTransform.gameObject.SetActive(true);
                    }
                    if (destructionTransform)
                    {
                        destructionTransform.gameObject.SetActive(false);
                    }
                    if (noneTransform)
                    {
                        noneTransform.gameObject.SetActive(false);
                    }

                    if (networkObject.IsServer())
                    {
                        ServerClearArea();
                    }

                    break;
                }
            case ConstructionHouseMode.Destruction:
                {
                    if (networkObject.IsServer() &&
                        destructables != null)
                    {
                        foreach (var item in destructables)
                        {
                            item.ServerResetDestructed();
                        }
                    }

                    if (constructionTransform)
                    {
                        constructionTransform.gameObject.SetActive(false);
                    }
                    if (destructionTransform)
                    {
                        destructionTransform.gameObject.SetActive(true);
                    }
                    if (noneTransform)
                    {
                        noneTransform.gameObject.SetActive(false);
                    }

                    if (networkObject.IsServer())
                    {
                        ServerClearArea();
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Handles what stands inside itemRemoverBounds when a mode begins: occupants of enter/exit
    /// interactions are evacuated and players with a controller are respawned. Every other matching
    /// object, including player characters without a controller, is vanished and destroyed.
    /// </summary>
    private void ServerClearArea()
    {
        if (networkObject != null &&
            networkObject.IsServer() &&
            itemRemoverBounds)
        {
            // int.MaxValue as the limit puts no cap on the overlap count; trigger colliders are
            // ignored.
            var overlaps = itemRemoverBounds.Overlaps(int.MaxValue, QueryTriggerInteraction.Ignore);

            int respawnIndex = 0;
            foreach (var collider in overlaps)
            {
                // Each collider is mapped to its networked behaviour; only active dynamic objects,
                // player characters and player vehicles are handled.
                var holdingRoot = collider.GetComponentElseParent<HawkNetworkBehaviour>();
                if (holdingRoot &&
                    holdingRoot.gameObject.activeInHierarchy &&
                    holdingRoot is (DynamicObject or PlayerCharacter or PlayerVehicle))
                {
                    // Everyone inside the object's enter/exit interactions is evacuated before the
                    // object itself is respawned or removed.
                    foreach (var enterExit in holdingRoot.GetComponentsInChildren<ActionEnterExitInteract>())
                    {
                        enterExit.EvacuateAll(true);
                    }

                    if (holdingRoot is PlayerCharacter playerCharacter && playerCharacter.GetPlayerController())
                    {
                        var gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
                        if (gamemode)
                        {
                            if (respawnPoints != null &&
                                respawnPoints.Length > 0)
                            {
                                // Players cycle through the spawn points in overlap order; with 3
                                // points, the 4th player found gets index 3 % 3 = 0.
                                int index = respawnIndex++;
                                gamemode.RespawnPlayerCharacter(playerCharacter.GetPlayerController(), respawnPoints[index % respawnPoints.Length], true, null);
                            }
                            else
                            {
                                // With no spawn points set, the gamemode's other respawn overload
                                // is used.
                                gamemode.RespawnPlayerCharacter(playerCharacter.GetPlayerController(), -1, null);
                            }
                        }
                    }
                    else
                    {
                        VanishComponent.VanishAndDestroy(holdingRoot.gameObject);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The server already applied the mode in ServerSetCurrentMode, so it ignores its own
    /// broadcast.
    /// </summary>
    private void ClientSetCurrentMode(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        var modeInt = (ConstructionHouseMode)reader.ReadByte();

        SetCurrentMode_Internal(modeInt);
    }

    public ConstructionPiece[] GetConstructionPieces()
    {
        return constructionPieces;
    }

    public ConstructionDestructable[] GetConstructionDestructables()
    {
        return destructables;
    }

    /// <summary>
    /// Returns true when there are no pieces or they aren't gathered yet, since the loop then finds
    /// nothing incomplete.
    /// </summary>
    public bool IsConstructionComplete()
    {
        if (constructionPieces != null)
        {
            for (int i = 0; i < constructionPieces.Length; i++)
            {
                if (constructionPieces[i].IsComplete() == false)
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same rule for destructables: true when none exist or all report destructed.
    /// </summary>
    public bool IsDestructionComplete()
    {
        if (destructables != null)
        {
            for (int i = 0; i < destructables.Length; i++)
            {
                if (destructables[i].IsDestructed() == false)
                    return false;
            }
        }

        return true;
    }
}
