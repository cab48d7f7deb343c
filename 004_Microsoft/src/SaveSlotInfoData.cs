/*
 * Describes one save slot and saves or loads all of its contents. Its own serialized fields are
 * the save date, a small screenshot and the last selected player; the player, settings, mission,
 * stats and world sections are NonSerialized and each goes to its own file under the slot's folder
 * through SaveGameManager. SetSaveSlot must be called first, since Save and Load refuse to run
 * while the slot is -1. Loading is asynchronous: each file request raises loadRefCount, each
 * completion lowers it, and the callbacks passed to Load_Internal fire once all requests are
 * issued and finished.
 */
using System;
using UnityEngine;
using Utils;

[Serializable]
public class SaveSlotInfoData : ISaveGame
{
    public const string SLOT_PATH = "/GameSaves/";
    private const string SAVE_PLAYERDATA = "PlayerData_";
    public const string SAVE_SAVESLOT = "SaveSlot_";
    private const string SAVE_PLAYERSETTINGSDATA = "PlayerSettingsData_";
    private const string SAVE_MISSIONDATA = "MissionData";
    private const string SAVE_STATSDATA = "StatsData";
    private const string SAVE_WORLDDATA = "WorldData";

    public string dateTime;
    public byte[] smallImageData;

    public int lastSelectedPlayerSlot = -1;

    /// <summary>
    /// Four player entries whose files are numbered from 1, so index 0 is stored as PlayerData_1.
    /// </summary>
    [NonSerialized]
    public SavePlayerPersistentData[] playerPersistentDatas = new SavePlayerPersistentData[4];

    [NonSerialized]
    public SavePlayerSettingsData[] playerSettingsData = new SavePlayerSettingsData[4];

    [NonSerialized]
    public SaveMissionData missionData;

    [NonSerialized]
    public SaveStatsData statsData;

    [NonSerialized]
    public SaveWorldData worldData;

    /// <summary>
    /// Set once every load request has been issued; together with loadRefCount it decides IsLoaded.
    /// </summary>
    [NonSerialized]
    private bool bLoaded = false;

    /// <summary>
    /// Number of file loads requested but not yet completed.
    /// </summary>
    [NonSerialized]
    private int loadRefCount = 0;

    /// <summary>
    /// Callbacks waiting for the load; CheckLoaded invokes and then clears them.
    /// </summary>
    [NonSerialized]
    private Action<SaveSlotInfoData> onLoaded;

    [NonSerialized]
    private int saveSlot = -1;

    public void Default()
    {
    }

    public void PreSave()
    {
        try
        {
            // Day-month-year with a twelve-hour clock and an AM/PM marker.
            dateTime = DateTime.Now.ToString("dd-MM-yyyy hh:mm tt");

            if (UnitySingleton<GameInstance>.Instance)
            {
                PlayerController player = UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController();

                if (player && player.GetPlayerCharacter())
                {
                    GameplayCamera gameplayCamera = player.GetGameplayCamera();

                    if (gameplayCamera)
                    {
                        // A failed screenshot is only logged, so the rest of the save continues
                        // and smallImageData keeps its previous value.
                        try
                        {
                            smallImageData = gameplayCamera.TakeSmallScreenShot();
                        }
                        catch (Exception e)
                        {
                            Debug.LogError(e.ToString());
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }

    public void PostLoad()
    {
        // These arrays are not serialized, so they are recreated with four empty entries when
        // missing.
        if (playerPersistentDatas == null)
        {
            playerPersistentDatas = new SavePlayerPersistentData[4];
        }

        if (playerSettingsData == null)
        {
            playerSettingsData = new SavePlayerSettingsData[4];
        }
    }

    public void Save_Internal()
    {
        // result becomes true if at least one file was handed to SaveGameManager; the error below
        // is logged only when none was.
        bool result = false;
        for (int i = 0; i < playerPersistentDatas.Length; i++)
        {
            if (playerPersistentDatas[i] == null)
            {
                continue;
            }

            result |= Save(playerPersistentDatas[i], SAVE_PLAYERDATA + (i + 1).ToString());
        }

        for (int i = 0; i < playerSettingsData.Length; i++)
        {
            if (playerSettingsData[i] == null)
            {
                continue;
            }

            result |= Save(playerSettingsData[i], SAVE_PLAYERSETTINGSDATA + (i + 1).ToString());
        }

        result |= Save(missionData, SAVE_MISSIONDATA);
        result |= Save(statsData, SAVE_STATSDATA);
        result |= Save(worldData, SAVE_WORLDDATA);

        if (!result)
        {
            Debug.LogError("Something went wrong with saving slot " + saveSlot);
            return;
        }
    }

    public void Load_Internal(Action<SaveSlotInfoData> onLoaded)
    {
        // An already loaded slot answers at once without reading the files again.
        if (IsLoaded())
        {
            onLoaded?.Invoke(this);
            return;
        }

        // Callbacks accumulate, so several callers waiting on the same load are all invoked.
        this.onLoaded += onLoaded;

        // Requests are already in flight; the callback just registered will be invoked by
        // CheckLoaded.
        if (bLoaded)
        {
            return;
        }

        bool result = false;

        for (int i = 0; i < playerPersistentDatas.Length; i++)
        {
            // Copied so each callback stores into its own index instead of the loop variable's
            // final value.
            int index = i;

            result |= Load<SavePlayerPersistentData>(
                (x) =>
                {
                    playerPersistentDatas[index] = x;
                },
                SAVE_PLAYERDATA + (i + 1).ToString());
        }

        for (int i = 0; i < playerSettingsData.Length; i++)
        {
            int index = i;

            result |= Load<SavePlayerSettingsData>(
                (x) =>
                {
                    playerSettingsData[index] = x;
                },
                SAVE_PLAYERSETTINGSDATA + (i + 1).ToString());
        }

        result |= Load<SaveMissionData>((x) => { missionData = x; }, SAVE_MISSIONDATA);
        result |= Load<SaveStatsData>((x) => { statsData = x; }, SAVE_STATSDATA);
        result |= Load<SaveWorldData>((x) => { worldData = x; }, SAVE_WORLDDATA);

        // If no request could be issued, bLoaded stays false and the registered callbacks keep
        // waiting.
        if (!result)
        {
            Debug.LogError("Something went wrong with loading slot " + saveSlot);
            return;
        }

        // Set only after all requests are issued, so a file that completes synchronously cannot
        // fire the callbacks before the remaining requests are counted.
        bLoaded = true;

        CheckLoaded();
    }

    private bool Save<T>(T file, string fileName) where T : ISaveGame, new()
    {
        if (saveSlot == -1)
        {
            Debug.LogError("Save Slot not set");
            return false;
        }

        SaveGameManager saveGameManager = SaveGameManager.Instance;

        if (saveGameManager)
        {
            // A missing section is written as a new default instance, so its file is still saved.
            if (file == null)
            {
                file = new T();
            }

            // For slot 2, a file such as PlayerData_1 is written under /GameSaves/SaveSlot_2/.
            saveGameManager.Save<T>(file, fileName, SLOT_PATH + SAVE_SAVESLOT + saveSlot.ToString() + "/", false);

            return true;
        }

        return false;
    }

    private bool Load<T>(Action<T> onLoadedFile, string fileName) where T : ISaveGame, new()
    {
        if (saveSlot == -1)
        {
            Debug.LogError("Save Slot not set");
            return false;
        }

        SaveGameManager saveGameManager = SaveGameManager.Instance;

        if (saveGameManager)
        {
            loadRefCount++;

            // Appended after the caller's setter, so the section is stored before the count drops
            // and CheckLoaded runs.
            onLoadedFile += (x) =>
            {
                loadRefCount--;

                CheckLoaded();
            };

            saveGameManager.Load<T>(
                onLoadedFile,
                fileName, SLOT_PATH + SAVE_SAVESLOT + saveSlot.ToString() + "/", false, true);

            return true;
        }

        return false;
    }

    private void CheckLoaded()
    {
        if (bLoaded && loadRefCount == 0)
        {
            onLoaded?.Invoke(this);
            onLoaded = null;
        }
    }

    public SavePlayerPersistentData GetLastSelectedPlayerPersistentData()
    {
        return GetPlayerPersistentData(lastSelectedPlayerSlot);
    }

    public SavePlayerPersistentData GetPlayerPersistentData(int slotIndex)
    {
        if (!IsLoaded())
        {
            Debug.LogError("Not loaded");
            return null;
        }

        // Out-of-range indexes are clamped rather than rejected: the default -1 gives index 0 and
        // 7 gives index 3.
        int index = Mathf.Clamp(slotIndex, 0, playerPersistentDatas.Length - 1);

        return playerPersistentDatas[index];
    }

    public SavePlayerSettingsData GetPlayerSettingsData(int slotIndex)
    {
        if (!IsLoaded())
        {
            Debug.LogError("Not loaded");
            return null;
        }

        // Unlike GetPlayerPersistentData, an out-of-range index returns null after logging.
        if (slotIndex >= 0 && slotIndex < playerSettingsData.Length)
        {
            return playerSettingsData[slotIndex];
        }
        else
        {
            Debug.LogError("Slot out of range " + slotIndex);
        }

        return null;
    }

    public bool IsValid()
    {
        return true;
    }

    public bool IsLoaded()
    {
        return bLoaded && loadRefCount == 0;
    }

    public void SetSaveSlot(int saveSlot)
    {
        this.saveSlot = saveSlot;
    }

    public int GetSaveSlot()
    {
        return saveSlot;
    }
}
