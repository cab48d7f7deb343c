/*
 * Respawns a local player who enters a trigger area once the respawn requirements are met, then
 * plays a short cutscene for that player. The owning client sends a server RPC carrying the player
 * controller's network ID and whether a cutscene is playing. The server checks ownership, picks
 * the spawn point nearest the player, respawns the character through the game mode and sends a
 * client RPC back to the owner. That owner then runs the Cutscene coroutine, which plays the
 * respawn dialog with per-line hooks and applies the completion variable setters. Re-checks come
 * from trigger entry and, when bUseCallbacks is set, from requirement variable changes.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class MissionCommonComponentRespawnArea : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC ids are assigned in RegisterRPCs and used both by SendRPC and to route to the handlers
    /// below.
    /// </summary>
    byte RPC_CLIENT_RESPAWNED;
    byte RPC_SERVER_TRIGGER_RESPAWN;

    [SerializeField]
    WobblyPlayerCharacterTrigger respawnTrigger;
    [SerializeField]
    PlayerCharacterSpawnPoint[] spawnPoints;
    [SerializeField]
    CameraFocusTransition cameraFocus;
    [SerializeField]
    MissionDialogScriptableObject respawnedDialog;
    [SerializeField]
    MissionCommonComponentMissionDialogLineData[] lines;
    [SerializeField]
    MissionCommonComponentRequirements requirementsToRespawn;
    [SerializeField]
    bool bUseCallbacks;
    [SerializeField]
    MissionCommonVarSetter[] completedVarSets;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // ClientRespawned is registered with RPCValidateMask.Server, while the server-bound
        // trigger uses the default; ServerTriggerRespawn does its own IsServer and ownership
        // checks.
        RPC_CLIENT_RESPAWNED = networkObject.RegisterRPC(ClientRespawned, RPCValidateMask.Server);
        RPC_SERVER_TRIGGER_RESPAWN = networkObject.RegisterRPC(ServerTriggerRespawn);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        respawnTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;

        // Players already inside when the network object starts raise no enter event, so they are
        // run through OnLocalPlayerEnter here.
        if (respawnTrigger.ContainsLocalPlayers())
        {
            List<PlayerCharacter> localPlayers = respawnTrigger.GetOverlappingLocalPlayers();

            for (int i = localPlayers.Count - 1; i >= 0; --i)
            {
                OnLocalPlayerEnter(localPlayers[i]);
            }
        }

        if (bUseCallbacks)
        {
            // Subscribed here and removed in OnDestroy, both gated on bUseCallbacks, so the add
            // and remove stay balanced.
            requirementsToRespawn.SetupVariableChangeCallback(OnVariableChanged, false);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (bUseCallbacks)
        {
            requirementsToRespawn.UnsetupVariableChangeCallback(OnVariableChanged);
        }
    }

    /// <summary>
    /// Lets requirements becoming true respawn players who are already standing in the trigger,
    /// since they raise no new enter event.
    /// </summary>
    void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        if (requirementsToRespawn.IsRequirementsMet())
        {
            if (respawnTrigger.ContainsLocalPlayers())
            {
                List<PlayerCharacter> localPlayers = respawnTrigger.GetOverlappingLocalPlayers();

                for (int i = localPlayers.Count - 1; i >= 0; --i)
                {
                    OnLocalPlayerEnter(localPlayers[i]);
                }
            }
        }
    }


    private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        // With no requirements object assigned, no respawn is ever requested.
        if (requirementsToRespawn != null && requirementsToRespawn.IsRequirementsMet())
        {
            if (networkObject != null)
            {
                PlayerController playerController = playerCharacter.GetPlayerController();
                if (playerController)
                {
                    bool bIsCutscene = UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController);
                    // Argument order is network ID then cutscene flag, matching the order of reads
                    // in ServerTriggerRespawn.
                    networkObject.SendRPC(RPC_SERVER_TRIGGER_RESPAWN, RPCRecievers.Server, playerController.networkObject.GetNetworkID(), bIsCutscene);
                }
            }
        }
    }

    /// <summary>
    /// Runs only on the owning client after the server's reply. Variable saving on the dialog lines
    /// is stopped before the cutscene and restarted after it, the lines are hidden for the viewing
    /// controller, and the completion setters run last.
    /// </summary>
    IEnumerator Cutscene(MissionDialogScriptableObject missionDialog, PlayerController playerController)
    {
        yield return new WaitForSeconds(1.0f);

        for (int i = 0; i < lines.Length; ++i)
        {
            lines[i].StopVariableSaving(this);
        }

        List<PlayerController> localControllers = new List<PlayerController>() { playerController };

        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, localControllers, cameraFocus, missionDialog, OnPlayedDialogIndex);

        for (int i = 0; i < lines.Length; ++i)
        {
            lines[i].StartVariableSaving(this);
            lines[i].HideObjectVisibility(localControllers);
        }

        if (completedVarSets != null)
        {
            foreach (var varSet in completedVarSets)
            {
                varSet.Apply(true);
            }
        }
    }

    /// <summary>
    /// Passed to PlaySimpleCutscene as the per-index hook; plays every configured line whose dialog
    /// index matches, one after another.
    /// </summary>
    IEnumerator OnPlayedDialogIndex(int dialogIndex, List<PlayerController> controllers)
    {
        int i = 0;
        while (i < lines.Length)
        {
            if (lines[i].GetDialogIndex() == dialogIndex)
            {
                yield return lines[i].PlayLine(controllers);
            }
            i++;
        }
    }

    private void ServerTriggerRespawn(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        uint playerNetworkID = reader.ReadUInt32();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerNetworkID);
        // Only the connection that owns the controller may trigger its respawn; otherwise the rest
        // of the payload is left unread.
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (!playerCharacter)
            {
                return;
            }

            // Find nearest spawn
            bool bIsCutscene = reader.ReadBoolean();

            PlayerCharacterSpawnPoint spawnPoint = null;
            // Squared distances give the same ordering without a square root. Because the
            // comparison is <=, a later spawn point at an equal distance replaces an earlier one:
            // two points both at squared distance 9 leave the second one selected. Entries with no
            // spawn transform are skipped.
            float smallestDistance = float.MaxValue;
            Vector3 hubPosition = playerCharacter.GetPlayerPosition();
            for (int i = 0; i < spawnPoints.Length; ++i)
            {
                PlayerCharacterSpawnPoint testSpawn = spawnPoints[i];
                if (testSpawn && testSpawn.GetSpawnTransform())
                {
                    // Check distance
                    float distance = (hubPosition - testSpawn.GetSpawnTransform().position).sqrMagnitude;
                    if (distance <= smallestDistance)
                    {
                        smallestDistance = distance;
                        spawnPoint = testSpawn;
                    }
                }
            }

            BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
            if (gamemode)
            {
                // If no entry had a usable transform, spawnPoint stays null.
                if (spawnPoint)
                {
                    // The last argument is !bIsCutscene, so it is true when the player was not in
                    // a cutscene.
                    gamemode.RespawnPlayerCharacter(playerCharacter.GetPlayerController(), spawnPoint, !bIsCutscene);
                }
                else
                {
                    gamemode.RespawnPlayerCharacter(playerCharacter.GetPlayerController(), null, !bIsCutscene);
                }

                // The old character is deactivated and the owner is notified only when a game mode
                // exists.
                playerCharacter.gameObject.SetActive(false);
                networkObject.SendRPC(RPC_CLIENT_RESPAWNED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
            }
        }
    }

    private void ClientRespawned(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerNetworkID = reader.ReadUInt32();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerNetworkID);
        // IsLocal restricts the cutscene to the client that controls this player.
        if (playerController && playerController.IsLocal())
        {
            StartCoroutine(Cutscene(respawnedDialog, playerController));
        }
    }
}
