/*
 * Runs a bank area's alarm and detection flow. It shows NPC detection icons to each player whose
 * gameplay camera is inside the area. On the server, the first alert starts a single coroutine: an
 * NPC reaching Detected mode, destruction of the spawned vase, or a child laser alert. The
 * coroutine turns on the alarm and sends a fail sting to players inside. It then plays a detection
 * dialog or waits, respawns the remaining players at kick-out points, and unloads a scene.
 * Detection NPCs come from direct references and from GUID lookups, and assign/unassign callbacks
 * keep the icon list in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using FMODUnity;
using UnityEngine;
using UnityEngine.Events;

public class BankArea : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC ids filled in by RegisterRPCs, both registered with RPCValidateMask.Server; they must be
    /// assigned before any SendRPC in the alert coroutine uses them.
    /// </summary>
    private byte RPC_CLIENT_PLAY_DETECTION;
    private byte RPC_CLIENT_PLAY_KICKEDOUT_ONESHOT;
    
    /// <summary>
    /// Supplies the overlapping players used as recipients of the sting and dialog and as kick-out
    /// targets; its local enter/exit events also toggle local respawning.
    /// </summary>
    [SerializeField] private WobblyPlayerCharacterTrigger areaTrigger;
    /// <summary>
    /// Drives icon visibility per player controller: entering shows every detection icon for that
    /// controller, exiting hides them.
    /// </summary>
    [SerializeField] private WobblyAudioCameraTrigger cameraTrigger;

    [SerializeField] private PlayerNPCDetection[] detectionNPCs;
    /// <summary>
    /// Parsed with Guid.TryParse in Awake and OnDestroy; entries that fail to parse are skipped.
    /// </summary>
    [SerializeField] private string[] detectionNPCGuids;
    [SerializeField] private MissionCommonComponentTriggerSpawnItems vaseSpawner;
    [SerializeField] private BankAlarmSystem alarmSystem;

    /// <summary>
    /// Clients index this same array with the byte index the server sends, so its order must match
    /// on every peer.
    /// </summary>
    [SerializeField] private MissionDialogScriptableObject[] detectionDialogs;
    /// <summary>
    /// Players are spread over these points by their index modulo the array length; an empty array
    /// skips the respawn step.
    /// </summary>
    [SerializeField] private PlayerCharacterSpawnPoint[] kickOutSpawnPoints;
    /// <summary>
    /// Passed to WorldManager.UnloadSpecialScene as the alert coroutine's last step.
    /// </summary>
    [SerializeField] private string sceneAddress;
    
    /// <summary>
    /// FMOD event played as a one-shot on each client that receives the kicked-out RPC; an empty
    /// string plays nothing.
    /// </summary>
    [SerializeField] [EventRef] private string kickedOutOneshot2d = "event:/Music/Stings/BankMission_Sting_Fail";
    
    /// <summary>
    /// One PlayerVisibilityRenderer per detection icon billboard, added or removed as NPCs are
    /// assigned or unassigned.
    /// </summary>
    private List<PlayerVisibilityRenderer> detectionIconsVisibilities;
    
    /// <summary>
    /// The currently spawned vase; a new spawn vanishes and replaces it, and OnDestroy vanishes it.
    /// </summary>
    private HawkNetworkBehaviour vaseNetworkBehaviour;

    /// <summary>
    /// Non-null once the alert has started and never cleared, so the alert sequence runs at most
    /// once per component.
    /// </summary>
    private Coroutine bankAlertedEnumerator;
    
    protected override void Awake()
    {
        base.Awake();
        
        if (detectionNPCs != null)
        {
            // Sized for the directly referenced NPCs; NPCs found later through GUIDs are appended
            // to the same list.
            detectionIconsVisibilities = new List<PlayerVisibilityRenderer>(detectionNPCs.Length);
            foreach (var npc in detectionNPCs)
            {
                OnNPCDetectionAssigned(npc);
            }
        }
        
        vaseSpawner.onItemSpawned += OnServerVaseSpawned;

        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            if (detectionNPCGuids != null)
            {
                foreach (var str in detectionNPCGuids)
                {
                    // A GUID already assigned is handled at once through GetFirstGUIDComponent;
                    // the callbacks cover later assignment and unassignment.
                    if (Guid.TryParse(str, out var guid))
                    {
                        var guidComponent = UnitySingleton<GUIDComponentManager>.GetRawInstance().GetFirstGUIDComponent(guid);
                        if (guidComponent)
                        {
                            OnNPCDetectionAssigned(guidComponent);
                        }
                        
                        UnitySingleton<GUIDComponentManager>.GetRawInstance().AddAssignedCallback(guid, OnNPCDetectionAssigned);
                        UnitySingleton<GUIDComponentManager>.GetRawInstance().AddUnassignedCallback(guid, OnNPCDetectionUnassigned);
                    }
                }
            }
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_PLAY_DETECTION = networkObject.RegisterRPC(ClientPlayDetection, RPCValidateMask.Server);
        RPC_CLIENT_PLAY_KICKEDOUT_ONESHOT = networkObject.RegisterRPC(ClientPlayKickedoutOneshot, RPCValidateMask.Server);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        // Cameras already inside the trigger are replayed through OnCameraEntered before
        // subscribing, so their players also see the icons.
        foreach (var gameplayCamera in cameraTrigger.GetGameplayCameras())
        {
            OnCameraEntered(gameplayCamera);
        }
        cameraTrigger.onCameraEntered += OnCameraEntered;
        cameraTrigger.onCameraExited += OnCameraExited;

        areaTrigger.onServerPlayerEnter += OnServerPlayerEnter;
        areaTrigger.onServerPlayerExit += OnServerPlayerExit;
        areaTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
        areaTrigger.onLocalPlayerExit += OnLocalPlayerExit;

        // Passing true includes inactive child lasers, so lasers that start disabled still report
        // alerts.
        var lazers = GetComponentsInChildren<BankLazer>(true);
        foreach (var lazer in lazers)
        {
            lazer.onAlerted += OnLazerAlerted;
        }
    }

    /// <summary>
    /// Passing this as the key lets the matching exit call re-enable local respawning for the same
    /// source.
    /// </summary>
    private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        var playerController = playerCharacter.GetPlayerController();
        if (playerController)
        {
            playerController.SetAllowedToRespawnLocal(this, false);
        }
    }

    private void OnLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        var playerController = playerCharacter.GetPlayerController();
        if (playerController)
        {
            playerController.SetAllowedToRespawnLocal(this, true);
        }
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        
    }

    private void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        
    }

    /// <summary>
    /// Reverses Awake's setup: vanishes the current vase after detaching its destruct handler, then
    /// removes the GUID callbacks.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        
        if (vaseNetworkBehaviour)
        {
            OnVaseUnassigned(vaseNetworkBehaviour);
            VanishComponent.VanishAndDestroy(vaseNetworkBehaviour.gameObject);
        }

        // Uses InstanceExists instead of Instance, unlike Awake; only an existing manager has its
        // callbacks removed.
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            if (detectionNPCGuids != null)
            {
                foreach (var str in detectionNPCGuids)
                {
                    if (Guid.TryParse(str, out var guid))
                    {
                        var guidComponent = UnitySingleton<GUIDComponentManager>.GetRawInstance().GetFirstGUIDComponent(guid);
                        if (guidComponent)
                        {
                            OnNPCDetectionUnassigned(guidComponent);
                        }
                        
                        UnitySingleton<GUIDComponentManager>.GetRawInstance().RemoveAssignedCallback(guid, OnNPCDetectionAssigned);
                        UnitySingleton<GUIDComponentManager>.GetRawInstance().RemoveUnassignedCallback(guid, OnNPCDetectionUnassigned);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// GUID callback form: looks up the PlayerNPCDetection among the component's children and
    /// ignores objects that have none.
    /// </summary>
    private void OnNPCDetectionAssigned(GUIDComponent component)
    {
        var npc = component.GetComponentInChildren<PlayerNPCDetection>();
        if (npc)
        {
            OnNPCDetectionAssigned(npc);
        }
    }

    /// <summary>
    /// The icon starts hidden for every player; only a later camera entry shows it. An NPC assigned
    /// while a camera is already inside therefore stays hidden for that player until the camera
    /// re-enters.
    /// </summary>
    private void OnNPCDetectionAssigned(PlayerNPCDetection detection)
    {
        var visibilityRenderer = detection.GetIconBillboard().gameObject.GetOrAddComponent<PlayerVisibilityRenderer>();
        visibilityRenderer.HideAll();
        
        detectionIconsVisibilities.Add(visibilityRenderer);
        
        detection.onServerDetectionModeChanged += OnServerNPCDetectionModeChanged;
    }
    
    private void OnNPCDetectionUnassigned(GUIDComponent component)
    {
        var npc = component.GetComponentInChildren<PlayerNPCDetection>();
        if (npc)
        {
            OnNPCDetectionUnassigned(npc);
        }
    }

    /// <summary>
    /// Hides the icon for everyone before dropping it from the list, so no player keeps seeing it
    /// after it stops being tracked.
    /// </summary>
    private void OnNPCDetectionUnassigned(PlayerNPCDetection detection)
    {
        var visibilityRenderer = detection.GetIconBillboard().gameObject.GetOrAddComponent<PlayerVisibilityRenderer>();
        visibilityRenderer.HideAll();
        
        detectionIconsVisibilities.Remove(visibilityRenderer);
        
        detection.onServerDetectionModeChanged -= OnServerNPCDetectionModeChanged;
    }

    /// <summary>
    /// Cameras without a player controller are ignored; otherwise each tracked icon is shown to
    /// that controller.
    /// </summary>
    private void OnCameraEntered(GameplayCamera gameplayCamera)
    {
        var playerController = gameplayCamera.GetPlayerController();

        if (playerController)
        {
            foreach (var visibilityRenderer in detectionIconsVisibilities)
            {
                visibilityRenderer.Show(playerController);
            }
        }
    }

    private void OnCameraExited(GameplayCamera gameplayCamera)
    {
        var playerController = gameplayCamera.GetPlayerController();
        
        if (playerController)
        {
            foreach (var visibilityRenderer in detectionIconsVisibilities)
            {
                visibilityRenderer.Hide(playerController);
            }
        }
    }

    /// <summary>
    /// Only the Detected mode starts the alert, and only if none has started. The NPC that detected
    /// has its detection component disabled before the coroutine runs.
    /// </summary>
    private void OnServerNPCDetectionModeChanged(PlayerNPCDetection npc, PlayerNPCDetection.PlayerNPCDetectionIconMode mode, object reason)
    {
        if (mode == PlayerNPCDetection.PlayerNPCDetectionIconMode.Detected && bankAlertedEnumerator == null)
        {
            if (npc)
            {
                npc.enabled = false;
            }

            bankAlertedEnumerator = StartCoroutine(ServerBankAlertedEnumerator(npc));
        }
    }

    /// <summary>
    /// The vase and laser paths check IsServer themselves before starting the alert; the NPC path
    /// has no such check.
    /// </summary>
    private void OnVaseDestructed(DestructableDynamicObject destructableDynamicObject)
    {
        if (bankAlertedEnumerator == null && networkObject != null && networkObject.IsServer())
        {
            bankAlertedEnumerator = StartCoroutine(ServerBankAlertedEnumerator(null));
        }
    }

    private void OnLazerAlerted(BankLazer lazer)
    {
        if (bankAlertedEnumerator == null && networkObject != null && networkObject.IsServer())
        {
            bankAlertedEnumerator = StartCoroutine(ServerBankAlertedEnumerator(null));
        }
    }

    /// <summary>
    /// Fixed order: alarm on, sting sent to players inside, a dialog or a three-second wait,
    /// kick-out respawn, scene unload. Vase and laser alerts pass null, so they always take the
    /// three-second wait.
    /// </summary>
    private IEnumerator ServerBankAlertedEnumerator(PlayerNPCDetection detection)
    {
        if (alarmSystem)
        {
            alarmSystem.ServerSetAlarmOn(true);
        }
        
        var playerCharacters = areaTrigger.GetOverlappingPlayers();
        for (int i = playerCharacters.Count - 1; i >= 0; i--)
        {
            var playerCharacter = playerCharacters[i];
            if (playerCharacter)
            {
                // Each RPC goes to the owner of the character, so the sting plays only for players
                // who were inside when the alert began.
                networkObject.SendRPC(RPC_CLIENT_PLAY_KICKEDOUT_ONESHOT, playerCharacter.networkObject.GetOwner());
            }
        }
        
        // The dialog plays only when an NPC caused the alert and at least one dialog is
        // configured.
        if (detection && detectionDialogs != null && detectionDialogs.Length > 0)
        {
            detection.enabled = false;
            yield return ServerPlayDetectionDialog(detection);
        }
        else
        {
            yield return new WaitForSeconds(3f);
        }
        
        if (kickOutSpawnPoints.Length > 0)
        {
            var gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
            if (gamemode)
            {
                // The overlap list is read again after the delay, so players who left meanwhile
                // are not respawned and players who entered are.
                playerCharacters = areaTrigger.GetOverlappingPlayers();
                for (int i = playerCharacters.Count - 1; i >= 0; i--)
                {
                    var playerCharacter = playerCharacters[i];
                    if (playerCharacter)
                    {
                        // Example with 5 players and 2 points: i=4→0, 3→1, 2→0, 1→1, 0→0.
                        var spawnPoint = kickOutSpawnPoints[i % kickOutSpawnPoints.Length];
                        if (spawnPoint && playerCharacter.GetPlayerController())
                        {
                            gamemode.SpawnPlayerCharacter(playerCharacter.GetPlayerController(), null, spawnPoint, true);
                        }
                    }
                }
            }
        }
        
        // Runs whether or not any players were respawned.
        if (UnitySingleton<WorldManager>.Instance)
        {
            UnitySingleton<WorldManager>.Instance.UnloadSpecialScene(sceneAddress);
        }
    }

    /// <summary>
    /// Picks one random dialog and sends each of its lines to every overlapping player, two seconds
    /// apart. For example, a three-line dialog takes six seconds. It then sends a false message to
    /// end the dialog. If the NPC has no HawkNetworkBehaviour parent, nothing is sent and the
    /// coroutine returns at once.
    /// </summary>
    private IEnumerator ServerPlayDetectionDialog(PlayerNPCDetection detection)
    {
        var detectionNetworkBehaviour = detection.GetComponentInParent<HawkNetworkBehaviour>();
        if (detectionNetworkBehaviour)
        {
            // The index travels as a byte and is bounds-checked again on the receiving client.
            byte dialogIndex = (byte) UnityEngine.Random.Range(0, detectionDialogs.Length);
            WaitForSeconds dialogSecond = new WaitForSeconds(2f);
            var detectionDialog = detectionDialogs[dialogIndex];
            var missionDialogs = detectionDialog.GetDialogDatas();
            // Captured once, so players who enter during the dialog get no lines, and the closing
            // message goes to this same list.
            var characters = areaTrigger.GetOverlappingPlayers();
            for (int i = 0; i < missionDialogs.Length; i++)
            {
                var dialogLineNumber = (byte) i;
                foreach (var character in characters)
                {
                    if (character)
                    {
                        // Payload order is bool, character network ID, dialog index, line number,
                        // NPC network ID; ClientPlayDetection reads the fields in this order.
                        networkObject.SendRPC(RPC_CLIENT_PLAY_DETECTION, character.networkObject.GetOwner(), true, character.networkObject.GetNetworkID(), dialogIndex, dialogLineNumber, detectionNetworkBehaviour.networkObject.GetNetworkID());
                    }
                }

                yield return dialogSecond;
            }
            
            foreach (var character in characters)
            {
                if (character)
                {
                    // The closing message carries only the false flag and the character ID; the
                    // receiver reads no further fields on this branch.
                    networkObject.SendRPC(RPC_CLIENT_PLAY_DETECTION, character.networkObject.GetOwner(), false, character.networkObject.GetNetworkID());
                }
            }
        }
    }

    /// <summary>
    /// Null spawns are ignored; otherwise the previous vase loses its destruct handler and is
    /// vanished before the new one is tracked.
    /// </summary>
    private void OnServerVaseSpawned(HawkNetworkBehaviour networkBehaviour)
    {
        if (!networkBehaviour)
        {
            return;
        }
        
        if (vaseNetworkBehaviour)
        {
            OnVaseUnassigned(vaseNetworkBehaviour);
            VanishComponent.VanishAndDestroy(vaseNetworkBehaviour.gameObject);
        }
        
        vaseNetworkBehaviour = networkBehaviour;

        if (vaseNetworkBehaviour)
        {
            OnVaseAssigned(vaseNetworkBehaviour);
        }
    }

    private void OnVaseAssigned(HawkNetworkBehaviour networkBehaviour)
    {
        if (networkBehaviour)
        {
            var destructableDynamicObject = networkBehaviour.GetComponent<DestructableDynamicObject>();
            if (destructableDynamicObject)
            {
                destructableDynamicObject.onDestructed += OnVaseDestructed;
            }
        }
    }
    
    private void OnVaseUnassigned(HawkNetworkBehaviour networkBehaviour)
    {
        if (networkBehaviour)
        {
            var destructableDynamicObject = networkBehaviour.GetComponent<DestructableDynamicObject>();
            if (destructableDynamicObject)
            {
                destructableDynamicObject.onDestructed -= OnVaseDestructed;
            }
        }
    }

    /// <summary>
    /// Ignores the payload and plays the 2D sting locally.
    /// </summary>
    private void ClientPlayKickedoutOneshot(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(kickedOutOneshot2d))
        {
            RuntimeManager.PlayOneShot(kickedOutOneshot2d);
        }
    }

    /// <summary>
    /// Reads the flag and the character ID first; the remaining fields are read only on the branch
    /// that shows a line. Nothing happens unless the character belongs to the local player
    /// controller and its mission canvas exists.
    /// </summary>
    private void ClientPlayDetection(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bClientTaskMust = reader.ReadBoolean();
        
        var character = UnitySingleton<GameInstance>.Instance.GetPlayerCharacterByNetworkID(reader.ReadUInt32());
        if (character)
        {
            var playerController = character.GetPlayerController();
            if (playerController && playerController.IsLocal())
            {
                var playerBasedUI = playerController.GetPlayerBasedUI();
                if (playerBasedUI)
                {
                    var missionCanvas = playerBasedUI.GetUIMissionCanvas();
                    if (missionCanvas)
                    {
                        if (bClientTaskMust)
                        {
                            // Set to true when this area already runs the cutscene for the
                            // controller, or when no other cutscene is playing and one is started
                            // here; while another cutscene plays, the line is ignored.
                            bool bMakeSure = false;
                            if (!UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(this, playerController))
                            {
                                if (!UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController))
                                {
                                    UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerController, false, false);
                                    bMakeSure = true;
                                }
                            }
                            else
                            {
                                bMakeSure = true;
                            }

                            if (bMakeSure)
                            {
                                var dialogIndex = reader.ReadByte();
                                var dialogLineNumber = reader.ReadByte();

                                var networkBehaviour =
                                    HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
                                if (networkBehaviour)
                                {
                                    var cameraFocus = networkBehaviour.GetComponentInChildren<CameraFocus>();
                                    // The camera focus is set only when it differs, so later lines
                                    // of the same dialog leave it alone.
                                    if (cameraFocus && playerController.GetCurrentCameraFocus() != cameraFocus)
                                    {
                                        playerController.SetOwnerCameraFocus(cameraFocus, true);
                                    }
                                }
                                
                                // Both the dialog index and the line number are checked against
                                // the local data before a line is shown.
                                if (detectionDialogs.Length > dialogIndex)
                                {
                                    var missionDialog = detectionDialogs[dialogIndex];
                                    if (missionDialog && missionDialog.GetDialogDatas().Length > dialogLineNumber)
                                    {
                                        missionCanvas.ShowMissionDialog(missionDialog.GetDialogDatas()[dialogLineNumber]);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Only a cutscene this area started is stopped, which leaves cutscenes
                            // from other sources running.
                            if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(this, playerController))
                            {
                                missionCanvas.HideMissionDialog();
                                UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerController);
                            }
                        }
                    }
                }
            }
        }
    }

}
