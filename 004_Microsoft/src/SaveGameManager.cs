/*
 * Runs saving and loading through a single persistent component created on first access, leaving
 * file access to subclasses through Save, Load and DeleteDirectory. LoadAll reads graphics,
 * options, input mapping and save info; the save-info callback then loads or creates the last used
 * slot and makes it active. A slot-loaded event passes on the last selected player's data. SaveAll
 * writes the same files plus the active slot, is throttled, and stays blocked until LoadAll has
 * run; Update calls it every 300 seconds or on request. ApplyAllSettings pushes settings to the
 * engine whenever settings data changes.
 */
using System;
using UnityEngine;
using Steamworks;
using Rewired;

[DisallowMultipleComponent]
public abstract class SaveGameManager : MonoBehaviour {
    /// <summary>
    /// Type created by InstanceRaw; Instance casts to ComputerSaveGameManager, so it returns null
    /// if this holds another subclass.
    /// </summary>
    private static System.Type ManagerType = typeof(ComputerSaveGameManager);

    protected static bool bApplicationQuit = false;

    static SaveGameManager _Instance;
    /// <summary>
    /// Set in OnApplicationQuit so that InstanceRaw stops creating a new manager during shutdown.
    /// </summary>
    static bool bApplicationQuitting;

    /// <summary>
    /// Autosave period, measured in Time.time seconds.
    /// </summary>
    const float SaveIntervalSeconds = 300;

    public static ComputerSaveGameManager Instance {
        get {
            return InstanceRaw as ComputerSaveGameManager;
        }
    }
    public static SaveGameManager InstanceRaw {
        get {
            // Unity's bool conversion treats a destroyed manager as missing, so a new one is
            // created; DontDestroyOnLoad keeps it across scene loads.
            if (!_Instance && !bApplicationQuitting)
            {
                GameObject managerObject = new GameObject(ManagerType.Name);
                DontDestroyOnLoad(managerObject);
                _Instance = managerObject.AddComponent(ManagerType) as SaveGameManager;
            }
            return _Instance;
        }
    }
    /// <summary>
    /// Checks for a manager without creating one, unlike InstanceRaw.
    /// </summary>
    public static bool InstanceExists {
        get {
            return _Instance;
        }
    }

    /// <summary>
    /// Slots are numbered 1 to 5; 0 and negative values are rejected everywhere.
    /// </summary>
    public const int Max_Save_Slots = 5;

    protected const string FILE_TYPE = ".sav";
    protected const string SETTINGS_PATH = "/Settings/";
    public const string SAVE_PATH = "/GameSaves/";

    public static System.Action onApplySettings;
    public Action<SavePlayerPersistentData> onLastSelectedPlayerPersistentDataLoaded;
    public static Action onPreSave;

    /// <summary>
    /// Null while a slot switch is in progress, so SaveActiveSlot writes nothing during that
    /// window.
    /// </summary>
    protected SaveSlotInfoData activeSlotInfoData = null;

    protected SaveOptionsData optionData = null;
    protected SaveGraphicsData graphicsData = null;
    protected SaveInfoData saveInfoData = null;
    protected SaveWobblyRewiredUserDataStore saveMapping = null;
    
    /// <summary>
    /// Time.time of the last save that passed SaveAll's guards.
    /// </summary>
    float saveTime;
    private bool bForceSaveNextFrame = false;

    /// <summary>
    /// Set by LoadAll; SaveAll refuses to run until then.
    /// </summary>
    bool bLoaded;

    private UIPromptsCanvas promptsCanvas;

    /*
     * 
     * Base Methods that must be overriden
     * 
     */
    public abstract void DeleteDirectory(string path, Action onComplete);
    public abstract void Save<T>(T file, string fileName, string path, bool bFriendly = true) where T : ISaveGame;
    public abstract void Load<T>(Action<T> onLoadedFile, string fileName, string path, bool bFriendly = true, bool bCreateIfNotAvaliable = true) where T : ISaveGame, new();

    /*
     * 
     * Instance Handling
     * 
     */

    public static void TouchInstance()
    {
        // Reading Instance is enough to create the manager.
        SaveGameManager tempFetch = Instance; //Inefficent but typing everything out is bleh
    }

    protected virtual void Awake() {
        // A second manager destroys its own GameObject, keeping the first instance and its state.
        if (_Instance && _Instance != this) {
            Destroy(gameObject);
            return;
        }
        _Instance = this;

        saveTime = Time.time;
        // Graphics start defaulted so that ApplyAllSettings has data to apply before LoadAll runs.
        graphicsData = new SaveGraphicsData();
        graphicsData.Default();

        ApplyAllSettings();
    }
    protected virtual void OnDestroy() {
        //Save all when game is quit
        SaveAll();
    }
    protected virtual void OnEnable() {

    }
    protected virtual void OnDisable() {

    }

    protected virtual void OnApplicationQuit()
    {
        bApplicationQuitting = true;
    }

    protected virtual void Update()
    {
        AutoSaveUpdate();

        if(!promptsCanvas)
        {
            promptsCanvas = UnitySingleton<UIPromptsCanvas>.GetRawInstance();
            if(!promptsCanvas)
            {
                UnitySingleton<UIPromptsCanvas>.TouchInstanceAsync(null);
                return;
            }
        }
        else
        {
            // The loading prompt stays up until the active slot has loaded, unless the sign-in
            // prompt is showing.
            if(HasLoadedActiveSlot() || UnitySingleton<UIPromptsCanvas>.Instance.IsShowingSignInPrompt())
            {
                promptsCanvas.HideLoadingSaveDataPrompt();
            }
            else
            {
                promptsCanvas.ShowLoadingSaveDataPrompt();
            }
        }
    }
    /// <summary>
    /// The force flag is cleared after SaveAll even when one of its guards returned early, so a
    /// forced save is not retried.
    /// </summary>
    private void AutoSaveUpdate()
    {
        if (Time.time - saveTime >= SaveIntervalSeconds || bForceSaveNextFrame)
        {
            SaveAll();
            bForceSaveNextFrame = false;
        }
    }
    /// <summary>
    /// SaveInfo is loaded last, and its callback starts loading the active slot. bLoaded is set
    /// only after these calls return, so a Load that calls back synchronously finishes its
    /// callbacks before saving is enabled.
    /// </summary>
    public virtual void LoadAll() {
        if (!IsValid())
        {
            return;
        }

        Debug.Log("Loading game");

        Load<SaveGraphicsData>(OnLoadGraphics, "Graphics", SETTINGS_PATH);
        Load<SaveOptionsData>(OnLoadOptionData, "Options", SETTINGS_PATH);
        Load<SaveWobblyRewiredUserDataStore>(OnLoadSaveMappingData, "Mapping", SETTINGS_PATH);
        Load<SaveInfoData>(OnLoadSaveInfoData, "SaveInfo", SAVE_PATH);

        bLoaded = true;
    }

    public void ForceSaveNextFrame()
    {
        bForceSaveNextFrame = true;
    }

    public virtual void SaveAll() {

        // A call 4 seconds after the previous save is skipped unless forced. saveTime changes only
        // once all guards pass, so skipped calls do not push back the next autosave.
        if (Time.time - saveTime < 10 && !bForceSaveNextFrame) //Avoid redundant saves
        {
            return;
        }
        if (UnitySingleton<UILoadingCanvas>.Instance.IsShowingLoading()) //NEVER SAVE DURING LOADING!
        {
            return;
        }
        if (bApplicationQuit) //Don't run the save code after application has quit codes
        {
            return;
        }

        if (!IsValid()) //Can't save if save manager isn't valid
        {
            return;
        }

        if (!bLoaded)
        {
            Debug.LogError("You must load before saving");
            return;
        }

        saveTime = Time.time;

        // Lets listeners update their data before anything is written.
        onPreSave?.Invoke();

        Debug.Log("Saving game");

        Save<SaveGraphicsData>(graphicsData, "Graphics", SETTINGS_PATH);
        Save<SaveOptionsData>(optionData, "Options", SETTINGS_PATH);
        Save<SaveWobblyRewiredUserDataStore>(saveMapping, "Mapping", SETTINGS_PATH);
        Save<SaveInfoData>(saveInfoData, "SaveInfo", SAVE_PATH);

        // The active slot is written after the shared files, and OnSaveAll runs last, after all
        // writes.
        SaveActiveSlot();

        OnSaveAll();
    }
    protected virtual void OnSaveAll()
    {

    }
    void SaveActiveSlot()
    {
        SaveSlot(activeSlotInfoData);
    }
    /// <summary>
    /// Writes the slot in binary, e.g. slot 3 to SAVE_PATH + "SaveSlot_3/" as SlotInfo. It refuses
    /// out-of-range slot numbers and a lastSelectedPlayerSlot of -1.
    /// </summary>
    protected void SaveSlot(SaveSlotInfoData infoData)
    {
        if (infoData != null)
        {
            int save_Slot = infoData.GetSaveSlot();

            if (save_Slot <= 0 || save_Slot > Max_Save_Slots)
            {
                Debug.LogError("Save slot not set ot out of range: " + save_Slot);
                return;
            }

            if(infoData.lastSelectedPlayerSlot == -1)
            {
                Debug.LogWarning("Last Selected Player Slot not set - Not Saving!");
                return;
            }

            infoData.Save_Internal();

            Save<SaveSlotInfoData>(infoData, "SlotInfo", SAVE_PATH + "SaveSlot_" + infoData.GetSaveSlot() + "/", false);
        }
    }
    /// <summary>
    /// A slot that reports loaded raises OnActiveSlotLoaded at once; otherwise Load_Internal is
    /// given that method as its callback.
    /// </summary>
    protected void SetActiveSlot(SaveSlotInfoData saveSlotInfoData)
    {
        activeSlotInfoData = saveSlotInfoData;

        if (activeSlotInfoData.IsLoaded())
        {
            OnActiveSlotLoaded(activeSlotInfoData); //Externals don't worry they've loaded, just call the event
        }
        else
        {
            activeSlotInfoData.Load_Internal(OnActiveSlotLoaded);
        }
    }
    public void SetActiveSlot(System.Action<SaveSlotInfoData> onActiveSlotSet, int saveSlot)
    {
        if (activeSlotInfoData != null)
        {
            activeSlotInfoData = null; //Destroy slot so we don't save over it
        }

        // Null arrives for an out-of-range slot and is ignored, leaving the active slot null.
        LoadOrCreateSlot((SaveSlotInfoData x) => {
            if (x == null)
            {
                return;
            }
            activeSlotInfoData = x;
            OnActiveSlotChanged(activeSlotInfoData);
            x.Load_Internal(onActiveSlotSet);
        }, saveSlot);
    }
    /// <summary>
    /// Stores the slot number in saveInfoData so that the next LoadAll reopens it; the change is
    /// written at the next save.
    /// </summary>
    private void OnActiveSlotChanged(SaveSlotInfoData activeSlotInfoData)
    {
        if(saveInfoData != null)
        {
            int activeSlot = activeSlotInfoData.GetSaveSlot();
            if (activeSlot <= 0 || activeSlot > Max_Save_Slots)
            {
                Debug.LogError("Something has gone wrong, active slot is out of range");
                return;
            }

            saveInfoData.lastLoadedSlot = activeSlot;
        }
    }


    public void LoadSlot(System.Action<SaveSlotInfoData> onSlotLoaded, int saveSlot)
    {
        LoadSlot_Internal(onSlotLoaded, saveSlot, false);
    }
    public void LoadOrCreateSlot(System.Action<SaveSlotInfoData> onSlotLoaded, int saveSlot)
    {
        LoadSlot_Internal(onSlotLoaded, saveSlot, true);
    }
    /// <summary>
    /// Missing save info logs and returns without calling back, while an out-of-range slot calls
    /// back with null. The slot file is read as binary. A loaded slot has a lastSelectedPlayerSlot
    /// of -1 changed to 0, and its slot number set from the argument.
    /// </summary>
    protected void LoadSlot_Internal(System.Action<SaveSlotInfoData> onSlotLoaded, int saveSlot, bool bCreateIfNotAvaliable)
    {
        if (saveInfoData == null)
        {
            Debug.LogError("SaveInfo must be loaded");
            return;
        }

        if (saveSlot <= 0 || saveSlot > Max_Save_Slots)
        {
            Debug.LogError("Save slot is out of range");
            if(onSlotLoaded != null)
            {
                onSlotLoaded(null);
            }
            return;
        }

        Load<SaveSlotInfoData>((SaveSlotInfoData x) =>
        {
            if (x != null)
            {
                if(x.lastSelectedPlayerSlot == -1)
                {
                    x.lastSelectedPlayerSlot = 0;
                }

                x.SetSaveSlot(saveSlot);
            }
            if(onSlotLoaded != null)
            {
                onSlotLoaded(x);
            }
        }, "SlotInfo", SAVE_PATH + "SaveSlot_" + saveSlot + "/", false, bCreateIfNotAvaliable);
    }

    public void DeleteSlot(int saveSlot, Action onComplete)
    {
        // Same folder layout as SaveSlot, e.g. slot 2 removes SAVE_PATH + "SaveSlot_2/".
        DeleteDirectory(SAVE_PATH + "SaveSlot_" + saveSlot + "/", onComplete);
    }

    public void ApplyAllSettings() {
        if(graphicsData != null)
        {
            // Running PostLoad again is what pushes the data to the engine; for graphics, that
            // means resolution, quality level, vsync and shadows.
            graphicsData.PostLoad();
        }
        if(optionData != null)
        {
            optionData.PostLoad();
        }

        onApplySettings?.Invoke();

        if (UILoadingCanvas.Instance)
        {
            UILoadingCanvas.Instance.ShowLoadingScreenTillScenesNetworkAndLoadingHasFinished(this, false);
        }
    }
    protected void OnLoadGraphics(SaveGraphicsData save)
    {
        graphicsData = save;
        ApplyAllSettings();
    }
    protected void OnLoadOptionData(SaveOptionsData save)
    {
        optionData = save;

        // PostLoad runs here and again inside ApplyAllSettings.
        if(optionData != null)
        {
            optionData.PostLoad();
        }

        ApplyAllSettings();
    }
    protected void OnLoadSaveInfoData(SaveInfoData save)
    {
        saveInfoData = save;
        // lastLoadedSlot has already been clamped to 1..5 by PostLoad; passing OnActiveSlotLoaded
        // as the callback starts the slot-loaded event chain.
        SetActiveSlot(OnActiveSlotLoaded, save.lastLoadedSlot);
    }
    protected void OnLoadSaveMappingData(SaveWobblyRewiredUserDataStore save)
    {
        // On console platforms the loaded mapping is not kept, so saveMapping is not assigned
        // here.
        if(Application.isConsolePlatform)
        {
            return; //dont bother
        }

        saveMapping = save;

        Rewired.InputManager inputManager = GameObject.FindObjectOfType<InputManager>();
        if (inputManager && saveMapping != null)
        {
            WobblyRewiredUserDataStore wobblyRewired = inputManager.GetComponent<WobblyRewiredUserDataStore>();
            if(wobblyRewired != null)
            {
                wobblyRewired.SetStoreSave(saveMapping);
                // Applies the store just handed to the component.
                ReInput.userDataStore.Load(); //Apply
                ApplyAllSettings();
            }  
        }
    }

    protected virtual void OnActiveSlotLoaded(SaveSlotInfoData saveSlotInfoData)
    {
        if(onLastSelectedPlayerPersistentDataLoaded != null)
        {
            onLastSelectedPlayerPersistentDataLoaded(saveSlotInfoData.GetLastSelectedPlayerPersistentData());
        }
    }

    /// <summary>
    /// Keeps the language only while a scene other than MainMenu or Invaild is active; otherwise
    /// the language resets too. Also resets every per-player settings entry in the active slot,
    /// leaving persistent, mission and stats data alone.
    /// </summary>
    public void DefaultOptions() {

        string laguage = null;
        if(optionData != null)
        {
            if(GameInstance.InstanceExists && GameInstance.Instance.GetActiveLoadScene() != LoadScene.MainMenu && GameInstance.Instance.GetActiveLoadScene() != LoadScene.Invaild)
            {
                laguage = optionData.language;
            }
        }

        optionData = new SaveOptionsData();
        optionData.Default();

        if (laguage != null)
        {
            optionData.language = laguage;
        }

        //Default Graphics
        graphicsData = new SaveGraphicsData();
        graphicsData.Default();

        if (activeSlotInfoData != null && activeSlotInfoData.playerSettingsData != null)
        {
            for(int i = 0; i < activeSlotInfoData.playerSettingsData.Length; i++)
            {
                if (activeSlotInfoData.playerSettingsData[i] != null)
                {
                    activeSlotInfoData.playerSettingsData[i].Default();
                }
            }
        }

        ApplyAllSettings();
    }

    public bool HasLoadedActiveSlot()
    {
        return activeSlotInfoData != null && activeSlotInfoData.IsLoaded();
    }

    //Quick Helper method so we don't have to access active slot directly
    public SavePlayerPersistentData GetLastSelectedPlayerPersistentData()
    {
        if(activeSlotInfoData != null)
        {
            return activeSlotInfoData.GetLastSelectedPlayerPersistentData();
        }

        return null;
    }

    public void SetLastSelectedPlayerPersistentData(int lastSelectedPlayerSlot)
    {
        if (activeSlotInfoData != null)
        {
            activeSlotInfoData.lastSelectedPlayerSlot = lastSelectedPlayerSlot;
        }
    }
    
    public int GetLastSelectedPlayerSlot()
    {
        if(activeSlotInfoData != null)
        {
            return activeSlotInfoData.lastSelectedPlayerSlot;
        }
        return 0;
    }

    public SavePlayerPersistentData GetPlayerPersistentData(int slotIndex)
    {
        if(activeSlotInfoData != null)
        {
            return activeSlotInfoData.GetPlayerPersistentData(slotIndex);
        }

        return null;
    }

    public SavePlayerSettingsData GetPlayerSettingsData(int slotIndex)
    {
        if(activeSlotInfoData != null)
        {
            return activeSlotInfoData.GetPlayerSettingsData(slotIndex);
        }

        return null;
    }

    public SaveSlotInfoData GetActiveSlotData()
    {
        if(activeSlotInfoData == null)
        {
            return null;
        }

        return activeSlotInfoData;
    }

    public SaveMissionData GetSaveMissionData()
    {
        if(activeSlotInfoData == null)
        {
            return null;
        }

        return activeSlotInfoData.missionData;
    }

    public SaveGraphicsData GetGraphicsData()
    {
        return graphicsData;
    }

    public SaveOptionsData GetOptionsData()
    {
        return optionData;
    }

    public SaveInfoData GetSaveInfoData()
    {
        return saveInfoData;
    }

    public SaveStatsData GetStatsData()
    {
        if(activeSlotInfoData == null)
        {
            return null;
        }

        return activeSlotInfoData.statsData;
    }

    public virtual string GetUserPath()
    {
        return "/DEVELOPER/";
    }
    public string GetPersistentSavePath()
    {
        return Application.persistentDataPath + "/Save/";
    }
    /// <summary>
    /// Returns e.g. persistentDataPath + "/Save/" + "/DEVELOPER/", which contains a doubled slash;
    /// returns null only if GetUserPath returns null.
    /// </summary>
    public string GetFullSavePath()
    {
        string userPath = GetUserPath();
        if(userPath != null)
        {
            return GetPersistentSavePath() + userPath;
        }
        return null;
    }

    /// <summary>
    /// LoadAll and SaveAll do nothing while this returns false.
    /// </summary>
    public virtual bool IsValid()
    {
        return true;
    }
}
