/*
 * Spawns copies of the serialized mission templates once scene loading is done, sorts them into
 * active and completed lists, records completions in the save data, and sends start and completion
 * events to global, per-guid and per-type listeners. Refresh runs StartMissionSystem. That method
 * instantiates each template that is not yet spawned and whose start requirements are met.
 * Completing an active mission runs it again, so missions that depend on the completed one can
 * appear. It also tracks local cutscenes per player controller: StartCutscene stores a handle and
 * the previous camera focus, then locks input, jobs and respawning, and StopCutscene undoes these.
 * Update polls the handles so that a destroyed or disabled handle object ends its cutscene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using Object = System.Object;
using HawkNetworking;

// Only handles spawning and completing missions
[DisallowMultipleComponent]
[DefaultExecutionOrder(-1)]
[RequireComponent(typeof(WorldMissionManager_DailyCompletedMissions))]
[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene, UnitySingletonAttribute.Type.CreateOnNewGameObject }, true, "", false, false)]
public class WorldMissionManager : UnitySingleton<WorldMissionManager>
{
    // Templates only; the instances cloned from them are the objects kept in the local lists
    // below.
    [SerializeField]
    private List<WorldMission> missions = new();

    // Kept in step with localActiveMissionsDic: both are filled in StartMissionSystem, trimmed in
    // OnMissionCompleted and cleared together in ClearAllActiveMissions.
    private List<WorldMission> localActiveMissions = new();
    private Dictionary<Guid, WorldMission> localActiveMissionsDic = new();
    private List<WorldMission> localCompletedMissions = new();
    // Every spawned instance, active or completed, keyed by guid; StartMissionSystem uses it to
    // skip templates already spawned.
    private Dictionary<Guid, WorldMission> localSpawnedMissions = new();
    // Save data fetched in OnEnable; while it is null StartMissionSystem logs an error and spawns
    // nothing.
    private SaveMissionData localWorldMissionData;

    private HawkAction<WorldMission> onStartCallback = new();
    private HawkAction<WorldMission> onCompletedCallback = new();
    // Per-guid start listeners; an entry is created on first add and dropped once its last
    // callback is removed.
    private Dictionary<Guid, HawkAction<WorldMission>> startCallbacks = new();
    // Start listeners keyed by the exact runtime mission type, matched with GetType in
    // StartMissionSystem.
    private Dictionary<Type, HawkAction<WorldMission>> startCallbacksByType = new();
    private Dictionary<Guid, HawkAction<WorldMission>> completeCallbacks = new();

    // Controllers currently in a cutscene; StartCutscene logs an error if a controller is added
    // while already listed.
    private List<PlayerController> localPlayingCutscene = new();
    private List<WorldMissionCutsceneHandle> localPlayingCutsceneHandles = new();
    // Camera focus each controller had when its cutscene began, restored and removed in
    // StopCutscene.
    private Dictionary<PlayerController, CameraFocus> localPreviousCameras = new();

    // Time of the last handle check, used to throttle UpdateCheckCutsceneHandles.
    private float checkCutsceneHandlesTime;

    protected override void Awake()
    {
        base.Awake();
        
    }

    private void Start()
    {
        // In the editor's fake server no scene-loading pass is relied on, so a full refresh with
        // clearing runs here.
        if (WobblyNetworkManager.Instance.GetServerType() == WobblyNetworkManager.ServerType.EditorFakeServer)
        {
            // Local editing server
            Refresh();
        }
    }

    private void OnEnable()
    {
        if(SaveGameManager.Instance)
            localWorldMissionData = SaveGameManager.Instance.GetSaveMissionData();

        HawkSceneManager.onFinishedAllSceneLoadingAsync += OnFinishedAllSceneLoadingAsync;
        // Subscribing alone would miss loading that finished before this component was enabled, so
        // in that case the handler is called directly.
        if (HawkSceneManager.HasFinishedAllSceneAsyncLoading())
            OnFinishedAllSceneLoadingAsync();

        GameInstance.onAssignedPlayerCharacter += OnPlayerCharacterAssigned;
        GameInstance.onUnassignedPlayerCharacter += OnPlayerCharacterUnassigned;
    }

    

    private void OnDisable()
    {
        HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnFinishedAllSceneLoadingAsync;
        GameInstance.onAssignedPlayerCharacter -= OnPlayerCharacterAssigned;
        GameInstance.onUnassignedPlayerCharacter -= OnPlayerCharacterUnassigned;

        // The controller-assigned subscriptions were added per character, so they are removed from
        // every current character here.
        if (UnitySingleton<GameInstance>.InstanceExists)
            UnitySingleton<GameInstance>.GetRawInstance().IteratePlayerCharacters(OnPlayerCharacterUnassigned);
    }

    void OnPlayerCharacterAssigned(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
            playerCharacter.onPlayerControllerAssigned += OnPlayerCharacterControllerAssigned;
    }
    
    void OnPlayerCharacterUnassigned(PlayerCharacter playerCharacter)
    {
        if (playerCharacter) 
            playerCharacter.onPlayerControllerAssigned -= OnPlayerCharacterControllerAssigned;
    }

    // A controller that gets a new character during a cutscene puts that character back into
    // cutscene state, unless its handle allows movement.
    void OnPlayerCharacterControllerAssigned(PlayerController controller)
    {
        for (int i = 0; i < localPlayingCutsceneHandles.Count; i++)
        {
            WorldMissionCutsceneHandle handle = localPlayingCutsceneHandles[i];
            if (handle.playerController != controller)
                continue;
            if (handle.bAllowMovement)
                continue;
            
            PlayerCharacter character = controller.GetPlayerCharacter();
            if (character)
                character.OwnerSetIsInCutscene(true);
        }
    }

    void Update()
    {
        UpdateCheckCutsceneHandles();
    }

    void UpdateCheckCutsceneHandles()
    {
        // Runs at most once every 0.2 seconds. For example, after a check at 0.9, an Update at
        // 1.05 returns early and one at 1.1 runs.
        if (Time.time - checkCutsceneHandlesTime < 0.2f)
            return;

        checkCutsceneHandlesTime = Time.time;

        // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = localPlayingCutsceneHandles.Count - 1; i >= 0; i--)
        {
            WorldMissionCutsceneHandle handle = localPlayingCutsceneHandles[i];

            // A destroyed Unity object still holds a non-null reference, but the Unity comparison
            // below treats it as null, so destroyed handles are caught.
            if (handle.handle is UnityEngine.Object unityObject)
            {
                MonoBehaviour monoBehaviour = handle.handle as MonoBehaviour;

                // If this causes the unity null error, then the value we set for handle is not UnityEngine.Object, it is System.Object
                if (handle.handle as UnityEngine.Object == null)
                {
                    // Destroyed Objects
                    localPlayingCutsceneHandles.RemoveAt(i);
                    // The entry is removed before StopCutscene runs, so that call's own search
                    // usually finds nothing and mainly restores the controller's state.
                    StopCutscene(null, handle.playerController);
                }
                else if (monoBehaviour && !monoBehaviour.gameObject.activeInHierarchy)
                {
                    localPlayingCutsceneHandles.RemoveAt(i);
                    StopCutscene(null, handle.playerController);
                }
            }
            else if (handle.handle == null)
            {
                localPlayingCutsceneHandles.RemoveAt(i);
                StopCutscene(null, handle.playerController);
            }
        }
    }


    #region Callbacks

    public void AddStartCallback(Action<WorldMission> action) => onStartCallback.AddCallback(action);
    public void RemoveStartCallback(Action<WorldMission> action) => onStartCallback.RemoveCallback(action);

    public void AddCompleteCallback(Action<WorldMission> action) => onCompletedCallback.AddCallback(action);
    public void RemoveCompleteCallback(Action<WorldMission> action) => onCompletedCallback.RemoveCallback(action);

    // Per-guid completion listeners are grouped in one HawkAction per guid, created when the first
    // callback is added.
    public void AddCompleteCallback(Guid guid, Action<WorldMission> action)
    {
        if (completeCallbacks.TryGetValue(guid, out HawkAction<WorldMission> actions))
            actions.AddCallback(action);
        else
        {
            HawkAction<WorldMission> newActions = new HawkAction<WorldMission>();
            newActions.AddCallback(action);
            completeCallbacks.Add(guid, newActions);
        }
    }
    
    // Keyed by typeof(T), but StartMissionSystem looks up the instance's exact type, so a subclass
    // of T does not trigger these callbacks.
    public void AddStartCallback<T>(Action<WorldMission> action) where T : WorldMission
    {
        if (startCallbacksByType.TryGetValue(typeof(T), out HawkAction<WorldMission> actions))
            actions.AddCallback(action);
        else
        {
            HawkAction<WorldMission> newActions = new HawkAction<WorldMission>();
            newActions.AddCallback(action);
            startCallbacksByType.Add(typeof(T), newActions);
        }
    }

    // Drops the guid entry once its last callback is gone, so the dictionary only holds guids that
    // have listeners.
    public void RemoveCompleteCallback(Guid guid, Action<WorldMission> action)
    {
        if (completeCallbacks.TryGetValue(guid, out HawkAction<WorldMission> actions))
        {
            actions.RemoveCallback(action);
            if(!actions.HasCallbacks())
                completeCallbacks.Remove(guid);
        }
    }
    
    public void RemoveStartCallback<T>(Action<WorldMission> action) where T : WorldMission
    {
        if (startCallbacksByType.TryGetValue(typeof(T), out HawkAction<WorldMission> actions))
        {
            actions.RemoveCallback(action);
            if(!actions.HasCallbacks())
                startCallbacksByType.Remove(typeof(T));
        }
    }
    
    public void AddStartCallback(Guid guid, Action<WorldMission> action)
    {
        if (startCallbacks.TryGetValue(guid, out HawkAction<WorldMission> actions))
            actions.AddCallback(action);
        else
        {
            HawkAction<WorldMission> newActions = new HawkAction<WorldMission>();
            newActions.AddCallback(action);
            startCallbacks.Add(guid, newActions);
        }
    }
    
    public void RemoveStartCallback(Guid guid, Action<WorldMission> action)
    {
        if (startCallbacks.TryGetValue(guid, out HawkAction<WorldMission> actions))
        {
            actions.RemoveCallback(action);
            if(!actions.HasCallbacks())
                startCallbacks.Remove(guid);
        }
    }

    #endregion
    

    private void OnFinishedAllSceneLoadingAsync()
    {
        // Refreshes when no WorldManager exists or it has loaded its extra scenes; otherwise it
        // stays subscribed and waits for a later loading event.
        if (!UnitySingleton<WorldManager>.Instance || UnitySingleton<WorldManager>.Instance && UnitySingleton<WorldManager>.Instance.HasLoadedExtraScenes())
        {
            // Unsubscribes before refreshing, so this runs once per enable; Refresh(false) keeps
            // already spawned missions.
            HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnFinishedAllSceneLoadingAsync;
            Refresh(false);
        }
    }
    
    // We will refresh the missions when all the scenes are loaded and when new missions become available
    public void Refresh(bool bClearActive = true)
    {
        // Re-allows respawning, both networked and local, for every local controller, undoing any
        // block this manager set during a cutscene.
        List<PlayerController> controllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();
        for (int i = 0; i < controllers.Count; i++)
            controllers[i].SetAllowedToRespawn(this, true);

        for (int i = 0; i < controllers.Count; i++)
            controllers[i].SetAllowedToRespawnLocal(this, true);

        // With false, spawned missions stay in place and only newly eligible templates are
        // spawned.
        if (bClearActive)
            ClearAllActiveMissions();
        
        StartMissionSystem();
    }

    // Replays completion with the flag true on every completed instance; does nothing when save
    // data is missing.
    public void CompletePreviousMissions()
    {
        if (localWorldMissionData == null)
            return;

        if (missions != null)
        {
            foreach (WorldMission mission in localCompletedMissions)
            {
                if (!mission) continue;
                
                mission.CompleteMission(true);
            }
        }
    }

    //-------------------------------------------------
    // Cutscene Control
    //-------------------------------------------------

    // Will start the cutscene once the player is not playing a cutscene.
    public IEnumerator StartCutsceneCheck(Object cutsceneHandle, PlayerController playerController, bool bAllowRespawning, bool bAllowMovement)
    {
        // Yields one frame at a time until the controller's current cutscene has ended.
        while (IsPlayingCutscene(playerController))
            yield return null;

        StartCutscene(cutsceneHandle, playerController, bAllowRespawning, bAllowMovement);
    }

    // Starts the cutscene for every nearby controller that is not already playing one; the others are removed from the list
    public void StartCutscene(Object cutsceneHandle, List<PlayerController> nearByControllers, bool bAllowRespawning = false, bool bAllowMovement = false)
    {
        // Walks backwards so RemoveAt keeps indices valid; callers end up holding only the
        // controllers that actually entered the cutscene.
        for (int i = nearByControllers.Count - 1; i >= 0; i--)
        {
            if (!nearByControllers[i] || IsPlayingCutscene(nearByControllers[i]))
                nearByControllers.RemoveAt(i);
            else
                StartCutscene(cutsceneHandle, nearByControllers[i], bAllowRespawning, bAllowMovement);
        }
    }

    public void EndCutscene(Object cutsceneHandle, List<PlayerController> nearByControllers)
    {
        for (int i = nearByControllers.Count - 1; i >= 0; i--)
        {
            // Destroyed controllers are skipped and left in the list.
            if (!nearByControllers[i])
                continue;
            StopCutscene(cutsceneHandle, nearByControllers[i]);
        }
    }
    
    public IEnumerator PlaySimpleCutscene(Object cutsceneHandle, List<PlayerController> nearByControllers, CameraFocusTransition cameraFocus, MissionDialogScriptableObject dialog, Func<int, List<PlayerController>, IEnumerator> playedDialogIndex = null)
    {
        // StartCutscene trims the list in place; if every controller was busy or destroyed,
        // nothing plays and no EndCutscene is issued.
        StartCutscene(cutsceneHandle, nearByControllers);

        if (nearByControllers.Count == 0)
            yield break;

        if (cameraFocus)
        {
            for (int i = 0; i < nearByControllers.Count; i++)
                nearByControllers[i].SetOwnerCameraFocus(cameraFocus, true);
            // Waits for the full camera transition before moving on to the dialog.
            yield return new WaitForSeconds(cameraFocus.GetDuration());
        }
        
        if (dialog)
            yield return dialog.PlayDialogLocally(nearByControllers, playedDialogIndex);  
        
        // Ends the cutscene for the same trimmed list that was started.
        EndCutscene(cutsceneHandle, nearByControllers);
    }

    public void StartCutscene(Object cutsceneHandle, PlayerController playerController, bool bAllowRespawning, bool bAllowMovement = false)
    {
        if (localPlayingCutscene.Contains(playerController))
            Debug.LogError("This player is already playing a cutscene! ", playerController.gameObject);

        // Each call adds its own handle entry; StopCutscene later matches on both handle and
        // controller.
        WorldMissionCutsceneHandle newHandle = new WorldMissionCutsceneHandle(cutsceneHandle, playerController, bAllowMovement);
        localPlayingCutsceneHandles.Add(newHandle);
        localPlayingCutscene.Add(playerController);

        if (playerController)
        {
            // Dictionary.Add throws if the controller already has an entry, so StopCutscene or
            // ClearPreviousCamera must have removed it first.
            localPreviousCameras.Add(playerController, playerController.GetCurrentCameraFocus());

            if (!bAllowMovement)
            {
                PlayerCharacter character = playerController.GetPlayerCharacter();
                if (character)
                    character.OwnerSetIsInCutscene(true);
            }

            // Passing this as the key lets StopCutscene's calls with this release exactly these
            // locks.
            playerController.SetAllowedToRespawnLocal(this, bAllowRespawning);

            playerController.ServerDestoryFreeCamera();

            PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
            if (employment)
                employment.OwnerSetIsAllowedJob(this, false);
            
            GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
            if (gameplayCamera)
                gameplayCamera.DisableActiveRoom(this);

            if (!bAllowMovement)
            {
                PlayerControllerInputManager input = playerController.GetPlayerControllerInputManager();
                if (input)
                    input.DisableGameplayInput(this, true);
            }
        }
    }

    public void StopCutscene(Object cutsceneHandle, PlayerController playerController)
    {
        if (!localPlayingCutscene.Contains(playerController))
            Debug.LogError("This player is not playing a cutscene", playerController.gameObject);

        WorldMissionCutsceneHandle passedHandle = null;
        // Removes only the newest entry matching both handle and controller; passedHandle stays
        // null when none matches.
        for (int i = localPlayingCutsceneHandles.Count - 1; i >= 0; i--)
        {
            if (localPlayingCutsceneHandles[i].handle == cutsceneHandle && localPlayingCutsceneHandles[i].playerController == playerController)
            {
                passedHandle = localPlayingCutsceneHandles[i];
                localPlayingCutsceneHandles.RemoveAt(i);
                break;
            }
        }
        // Removes one occurrence of the controller.
        localPlayingCutscene.Remove(playerController);
        
        if (playerController)
        {
            PlayerCharacter character = playerController.GetPlayerCharacter();
            if (character)
                character.OwnerSetIsInCutscene(false);
            
            PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
            if(employment)
                employment.OwnerSetIsAllowedJob(this, true);

            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedMissionCanvas missionUI = playerBasedUI.GetUIMissionCanvas();
                if(missionUI)
                    missionUI.HideMissionDialog(0);
            }
            
            GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
            if (gameplayCamera)
                gameplayCamera.EnableActiveRoom(this);

            // The stored focus is restored only if it still exists and is active; otherwise the
            // camera returns to the player. With no stored entry, the camera is left as is.
            if (localPreviousCameras.TryGetValue(playerController, out CameraFocus focus))
            {
                if(focus && focus.gameObject.activeInHierarchy)
                    playerController.SetOwnerCameraFocus(focus, true);
                else
                    playerController.SetOwnerCameraFocusPlayer();
            }
            playerController.SetAllowedToRespawnLocal(this, true);

            PlayerControllerInputManager input = playerController.GetPlayerControllerInputManager();
            if (input)
                input.EnableGameplayInput(this);

            // If the character is gone after the cutscene and the matched handle records that one
            // existed beforehand, a respawn is requested. This is skipped when no handle was
            // matched.
            if (!playerController.GetPlayerCharacter() && passedHandle != null && passedHandle.bPlayerExistsBeforeCutscene)
                playerController.ClientRequestRespawn(-1);
        }
        // The stored focus is dropped even when the controller has been destroyed.
        localPreviousCameras.Remove(playerController);
    }
    
    //-------------------------------------------------
    // Mission System - Logic
    //-------------------------------------------------

    void StartMissionSystem()
    {
        // Without save data, completion state cannot be known, so nothing is spawned.
        if(localWorldMissionData == null)
        {
            Debug.LogError("No world mission data?");
            return;
        }

        if (missions != null)
        {
            foreach (WorldMission mission in missions)
            {
                if (!mission)
                    continue;

                // Already Spawned
                if (localSpawnedMissions.ContainsKey(mission.GetGuid()))
                    continue;

                // Not Met Requirements To Start
                if (!mission.HasMetRequirementsToStart())
                    continue;
                
                // Instances are parented under the manager and placed at the origin.
                WorldMission newMission = Instantiate(mission, transform);
                if(newMission != null)
                {
                    localSpawnedMissions.Add(newMission.GetGuid(), newMission);
                    newMission.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

                    // Missions completed in the save are spawned inactive, load their data and
                    // complete with the flag true without subscribing, so OnMissionCompleted never
                    // sees them.
                    if (localWorldMissionData.IsCompleted(mission.GetGuid()))
                    {
                        newMission.gameObject.SetActive(false);
                        newMission.LoadMissionData();
                        newMission.CompleteMission(true);
                        localCompletedMissions.Add(newMission);
                    }
                    else
                    {
                        // Only missions not yet completed are tracked as active and listen for
                        // their own completion.
                        newMission.onMissionCompleted += OnMissionCompleted;
                        localActiveMissions.Add(newMission);
                        localActiveMissionsDic.Add(newMission.GetGuid(), newMission);
                        newMission.StartMission();
                    }

                    // Mission is filled out as local callback
                    onStartCallback.Invoke(newMission);

                    // Mission is filled out by guid
                    if (startCallbacks.TryGetValue(newMission.GetGuid(), out HawkAction<WorldMission> newMissionAction))
                        newMissionAction?.Invoke(newMission);
                    
                    // Exact type match: listeners registered for a base type are not called for a
                    // derived mission.
                    if (startCallbacksByType.TryGetValue(newMission.GetType(), out newMissionAction))
                        newMissionAction?.Invoke(newMission);
                }
            }
        }
    }

    // Destroys every spawned instance and clears all four collections, so the next
    // StartMissionSystem respawns all eligible templates.
    void ClearAllActiveMissions()
    {
        for (int i = 0; i < localActiveMissions.Count; i++)
            Destroy(localActiveMissions[i].gameObject);
        for (int i = 0; i < localCompletedMissions.Count; i++)
            Destroy(localCompletedMissions[i].gameObject);

        localSpawnedMissions.Clear();
        localActiveMissions.Clear();
        localCompletedMissions.Clear();
        localActiveMissionsDic.Clear();
    }
    
    void OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted)
    {
        // Remove returns false for missions not in the active list, such as ones completed from
        // the save or a repeated event, so those skip saving and callbacks.
        if (localActiveMissions.Remove(worldMission))
        {
            localActiveMissionsDic.Remove(worldMission.GetGuid());
            
            if (localWorldMissionData != null)
                localWorldMissionData.Complete(worldMission.GetGuid());
            
            // Unsubscribes so a later completion event from the same instance is not handled
            // again.
            worldMission.onMissionCompleted -= OnMissionCompleted;

            // Mission is filled out as local callback
            onCompletedCallback.Invoke(worldMission);

            // Mission is filled out by guid
            if (completeCallbacks.TryGetValue(worldMission.GetGuid(), out HawkAction<WorldMission> missionAction))
                missionAction.Invoke(worldMission);
            
            // The instance is kept but deactivated, and moves to the completed list.
            worldMission.gameObject.SetActive(false);
            localCompletedMissions.Add(worldMission);
            
            // A completion may satisfy other templates' start requirements, so spawning runs
            // again.
            StartMissionSystem();
        }
    }

    //-------------------------------------------------
    // Mission System - Simple Interface
    //--------------------------------------------------

    public bool IsACutscenePlaying()
    {
        // Counts handle entries across all controllers, so it is true while any local player is in
        // a cutscene.
        return localPlayingCutsceneHandles.Count > 0;
    }
    
    public bool IsPlayingCutscene(System.Object handle, PlayerController playerController)
    {
        foreach (WorldMissionCutsceneHandle localPlayingCutsceneHandle in localPlayingCutsceneHandles)
        {
            if (localPlayingCutsceneHandle.handle == handle && localPlayingCutsceneHandle.playerController == playerController)
                return true;
        }
        return false;
    }

    public bool IsMissionActive(Guid guid)
    {
        // True only when the mission is tracked as active and its object is active in the
        // hierarchy.
        if (localActiveMissionsDic.TryGetValue(guid, out var mission))
            return mission.gameObject.activeInHierarchy;
        return false;
    }

    public bool IsMissionCompleted(Guid guid)
    {
        // Reads the save data, so it also answers for missions that have not been spawned.
        return localWorldMissionData.IsCompleted(guid);
    }
    
    public T GetActiveMission<T>(Guid guid) where T : WorldMission
    {
        if (localActiveMissionsDic.TryGetValue(guid, out WorldMission mission))
            return mission.gameObject.activeInHierarchy ? mission as T : default;
        return default;
    }

    // Removing the entry means StopCutscene leaves the current camera focus untouched, and a later
    // StartCutscene can add a new entry.
    public void ClearPreviousCamera(PlayerController playerController)
    {
        localPreviousCameras.Remove(playerController);
    }
    
    public WorldMission GetActiveMission(Guid guid)
    {
        return GetActiveMission<WorldMission>(guid);
    }

    public WorldMission GetMission(Guid guid)
    {
        // Looks in every spawned instance, active or completed; returns null for unspawned guids.
        localSpawnedMissions.TryGetValue(guid, out var mission);
        return mission;
    }

    public T GetFirstMissionByType<T>() where T : WorldMission
    {
        // Active missions are searched first, then completed ones.
        T mission = GetFirstActiveMissionByType<T>();
        if (!mission)
            mission = GetFirstCompletedMissionByType<T>();
        return mission;
    }

    public T GetFirstActiveMissionByType<T>() where T : WorldMission
    {
        Type missionType = typeof(T);
        for (int i = 0; i < localActiveMissions.Count; i++)
        {
            // Exact type comparison, so subclasses of T are not returned.
            if (localActiveMissions[i].GetType() == missionType)
                return localActiveMissions[i] as T;
        }
        return default;
    }
    
    public T GetFirstCompletedMissionByType<T>() where T : WorldMission
    {
        Type missionType = typeof(T);

        for (int i = 0; i < localCompletedMissions.Count; i++)
        {
            if (localCompletedMissions[i].GetType() == missionType)
                return localCompletedMissions[i] as T;
        }
        
        return default;
    }

    public CameraFocus GetPreviousCamera(PlayerController playerController)
    {
        if(localPreviousCameras.TryGetValue(playerController, out CameraFocus focus))
            return focus;
        return null;
    }
    
    public List<WorldMission> GetActiveMissions()
    {
        // Returns the live list rather than a copy, so changes made by callers affect the manager.
        return localActiveMissions;
    }

    public List<WorldMission> GetCompletedMissions()
    {
        return localCompletedMissions;
    }

    public bool IsPlayingCutscene(PlayerController playerController)
    {
        return localPlayingCutscene.Contains(playerController);
    }

    public List<WorldMission> GetAllMissions()
    {
        // Returns the templates, not the spawned instances.
        return missions;
    }
}
