/*
 * Stores save data as files under the persistent data folder, in a per-user folder named by the
 * Steam ID when Steam is running. Load and Save choose JSON or binary per call. Writes go to a
 * temporary file that is then copied over the target, and binary reads are limited to allowed
 * types by a binder. LoadAll and SaveAll are refused unless the Steam client is valid. After each
 * full save, a worker task zips a copy of the user folder into a sibling backup folder, deleting
 * the oldest entries first. When a slot finishes loading, legacy per-player files are converted
 * into it once, copied to a backup folder and deleted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using System.IO;
using Steamworks;
using Steamworks.Data;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;
using Rewired;
using HawkNetworking;

//SaveGameManager for a computer
public class ComputerSaveGameManager : SaveGameManager //This should work on Windows, Android, MAC, anything with a normal file system
{
    /// <summary>
    /// True once the legacy conversion has started for this instance; it is never reset.
    /// </summary>
    private bool bConvertedOldSave = false;

    /// <summary>
    /// Folder under the user save folder that receives a copy of each legacy file before that file
    /// is deleted.
    /// </summary>
    private const string BACKUP_OLD = "/GameSaves/Backup_Old/";
    /// <summary>
    /// Upper bound on entries in the backup folder; BackupSaves_Threaded deletes the oldest entries
    /// until there is room for the new zip.
    /// </summary>
    private const int MAX_BACKUPS = 20;              //If you need more, just change this.

    protected override void OnActiveSlotLoaded(SaveSlotInfoData saveSlotInfoData)
    {
        base.OnActiveSlotLoaded(saveSlotInfoData);

        // A conversion failure is logged and swallowed, so the slot stays active even when legacy
        // files cannot be read.
        try
        {
            ConvertOldSaveSystemToSlotSystem();
        }
        catch (System.Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }
    private void ConvertOldSaveSystemToSlotSystem()
    {
        if(activeSlotInfoData == null)
        {
            return;
        }

        if (bConvertedOldSave)
        {
            return;
        }

        // The flag is set before any file work. SetActiveSlot below can re-enter
        // OnActiveSlotLoaded, and the nested call then returns at once. A conversion that throws
        // midway is not retried.
        bConvertedOldSave = true;

        // The first player's legacy data lives in "SystemPlayer" and is read as binary; each call
        // deletes the legacy file it reads.
        SavePlayerPersistentData DefaultSaveData = ConvertOldLoadDelete<SavePlayerPersistentData>("SystemPlayer", SAVE_PATH, BACKUP_OLD, false);

        // Covers the remaining local players. With four allowed players this has 3 entries, read
        // from LocalPlayer_2 to LocalPlayer_4, which land in playerPersistentDatas[1..3] below.
        SavePlayerPersistentData[] saveDatas = new SavePlayerPersistentData[GameInstance.GetMaxAllowedLocalPlayers() - 1];
        for(int i = 0; i < saveDatas.Length; i++)
        {
            saveDatas[i] = ConvertOldLoadDelete<SavePlayerPersistentData>("LocalPlayer_" + (i + 2), SAVE_PATH, BACKUP_OLD, false);
        }

        // Settings files exist for every player, numbered from 1; any file not found in the
        // settings folder is looked for in the save folder by the next loop.
        SavePlayerSettingsData[] savePlayerSettingDatas = new SavePlayerSettingsData[GameInstance.GetMaxAllowedLocalPlayers()];
        for (int i = 0; i < savePlayerSettingDatas.Length; i++)
        {
            savePlayerSettingDatas[i] = ConvertOldLoadDelete<SavePlayerSettingsData>("PlayerSettingsData_" + (i + 1), SETTINGS_PATH, BACKUP_OLD, false);
        }

        for (int i = 0; i < savePlayerSettingDatas.Length; i++)
        {
            if(savePlayerSettingDatas[i] == null)
            {
                savePlayerSettingDatas[i] = ConvertOldLoadDelete<SavePlayerSettingsData>("PlayerSettingsData_" + (i + 1), SAVE_PATH, BACKUP_OLD, false);
            }
        }

        SaveMissionData missionData = ConvertOldLoadDelete<SaveMissionData>("MissionData", SAVE_PATH, BACKUP_OLD, false);
        SaveStatsData statsData = ConvertOldLoadDelete<SaveStatsData>("StatsData", SAVE_PATH, BACKUP_OLD, false);

        // The slot is overwritten only when the first player's file was read. Otherwise the other
        // legacy files are still deleted (their backups remain) and the values read from them are
        // dropped.
        if (DefaultSaveData != null)
        {
            activeSlotInfoData.missionData = missionData;
            activeSlotInfoData.statsData = statsData;
            activeSlotInfoData.playerPersistentDatas[0] = DefaultSaveData;
            for(int i = 0; i < saveDatas.Length; i++)
            {
                activeSlotInfoData.playerPersistentDatas[i + 1] = saveDatas[i];
            }
            activeSlotInfoData.playerSettingsData = savePlayerSettingDatas;
            activeSlotInfoData.lastSelectedPlayerSlot = 0;

            // ForceSaveNextFrame makes the next Update write the converted slot, even within
            // SaveAll's 10-second throttle.
            SetActiveSlot(activeSlotInfoData);
            ForceSaveNextFrame();
        }
    }
    /// <summary>
    /// Reads a legacy file as JSON or binary. It first copies the original into backupPath, keeping
    /// any existing copy, and then deletes the original whether or not reading succeeded. It
    /// returns the parsed object after PostLoad, or default(T) when the file was absent or
    /// unreadable.
    /// </summary>
    public T ConvertOldLoadDelete<T>(string fileName, string path, string backupPath, bool bFriendly = true) where T : ISaveGame, new()
    {
        T data = default(T);

        if (data != null)
        {
            data.Default();
        }

        // Despite the name, this is the legacy source file, e.g. the user folder + SAVE_PATH +
        // "MissionData" + ".sav".
        string backupFilePath = GetFullSavePath() + path + fileName + FILE_TYPE;
        string backupFolderPath = GetFullSavePath() + backupPath;
        string backupCopyFile = backupFolderPath + fileName + FILE_TYPE;

        if (File.Exists(backupFilePath))
        {
            if (!Directory.Exists(backupFolderPath))
            {
                Directory.CreateDirectory(backupFolderPath);
            }

            // An existing copy is left untouched, so the first copied original survives repeated
            // runs.
            if (!File.Exists(backupCopyFile))
            {
                File.Copy(backupFilePath, backupCopyFile);
            }

            try //Sometimes things go wrong
            {
                if (bFriendly)
                {
                    using (StreamReader reader = new StreamReader(backupFilePath))
                    {
                        string json = reader.ReadToEnd();

                        data = JsonUtility.FromJson<T>(json);
                    }
                }
                else
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Binder = new SaveTypeBinder();
                    using (FileStream fs = File.Open(backupFilePath, FileMode.OpenOrCreate, FileAccess.Read))
                    {
                        data = (T)bf.Deserialize(fs);
                    }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError(e.ToString());
            }

            // Runs even after a failed read, so a corrupt legacy file is not read again; the copy
            // made above is then the only version left.
            File.Delete(backupFilePath);
        }

        if (data != null)
        {
            data.PostLoad();
        }

        return data;
    }
    /// <summary>
    /// Without Steam nothing loads, so the base never sets its loaded flag and SaveAll stays
    /// refused as well.
    /// </summary>
    public override void LoadAll()
    {
        if(!SteamClient.IsValid)
        {
            Debug.LogError("Steam Client isn't valid");
            return;
        }

        base.LoadAll();
    }
    public override void SaveAll()
    {
        if(!SteamClient.IsValid)
        {
            Debug.LogError("Steam Client isn't valid");
            return;
        }

        base.SaveAll();
    }
    /// <summary>
    /// Reached only after the base SaveAll passed all its guards and wrote every file.
    /// </summary>
    protected override void OnSaveAll()
    {
        base.OnSaveAll();

        // Resolved on the calling thread because it reads Unity and Steam state; the worker task
        // receives only the finished string.
        string savePath = GetFullSavePath();
        Task.Run(() => BackupSaves_Threaded(savePath));
    }
    /// <summary>
    /// Copies the whole user save folder into a time-stamped folder, zips that folder and removes
    /// the unzipped copy. Errors that reach the outer catch are logged on the main thread.
    /// </summary>
    private void BackupSaves_Threaded(string savePath)
    {
        try
        {
            //Backup code
            string backupPath = savePath.Substring(0, savePath.Length - 1);
            // savePath ends with a slash, which the line above drops, so this gives a sibling
            // folder: ".../Save//DEVELOPER/" becomes ".../Save//DEVELOPER_Backups/".
            backupPath += "_Backups/";

            if (!Directory.Exists(backupPath))
            {
                Directory.CreateDirectory(backupPath);
            }

            DirectoryInfo directoryInfo = new DirectoryInfo(backupPath);
            FileSystemInfo[] files = directoryInfo.GetFileSystemInfos();

            // Entries are sorted oldest first by creation time. With 20 present, (20 - 20) + 1 = 1
            // is deleted; with 23 present, 4 are deleted. Either way 19 remain before the new zip
            // is added.
            if (files.Length >= MAX_BACKUPS)
            {
                List<FileSystemInfo> fileInfos = new List<FileSystemInfo>(files);
                fileInfos.Sort((FileSystemInfo lhs, FileSystemInfo rhs) =>
                {
                    return lhs.CreationTime.CompareTo(rhs.CreationTime);
                });

                int numBackupsToDelete = (files.Length - MAX_BACKUPS) + 1;
                if (numBackupsToDelete > 0)
                {
                    for (int i = 0; i < numBackupsToDelete; i++)
                    {
                        FileSystemInfo file = fileInfos[i];
                        
                        // Folders go through the recursive helper, which clears each file's
                        // attributes first; plain entries such as zips are deleted directly.
                        if((file.Attributes & FileAttributes.Directory) != 0)
                        {
                            DeleteDirectory(file.FullName);
                        }
                        else
                        {
                            file.Delete();
                        }
                    }
                }
            }

            // The seconds since midnight are placed inside the format string, where .NET copies
            // digits literally, so at 01:02:05 the name ends in "_3725".
            TimeSpan span = DateTime.Now - DateTime.Today;
            long totalSecondsToday = (long)span.TotalSeconds;
            string timestamp = DateTime.Now.ToString("dd-MM-yyyy_" + totalSecondsToday);

            if (Directory.Exists(savePath))
            {
                string copyToDir = backupPath + "Save_" + timestamp;
                try
                {
                    // The zip is built from a copy of the save folder. The finally block removes
                    // the copy even when copying or zipping throws, leaving only the .zip.
                    CopyToDirectory(savePath, copyToDir + "/", true);

                    if (!Directory.Exists(copyToDir + ".zip"))
                    {
                        ZipFile.CreateFromDirectory(copyToDir, copyToDir + ".zip");
                    }
                }
                finally
                {
                    DeleteDirectory(copyToDir);
                }
            }
        }
        catch(Exception e)
        {
            MainThreadManager.Run(() => Debug.LogError(e.ToString()));
        }
    }
    /// <summary>
    /// Clears each file's attributes before deleting it, because File.Delete fails on read-only
    /// files. It then recurses into subfolders and removes the emptied folder non-recursively. Any
    /// error is logged and ends that call.
    /// </summary>
    private static void DeleteDirectory(string target_dir)
    {
        try
        {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            if (Directory.Exists(target_dir))
            {
                Directory.Delete(target_dir, false);
            }
        }
        catch(Exception e)
        {
            Debug.LogError("Error deleting directory " + target_dir + " Error: " + e.ToString());
        }
    }
    /// <summary>
    /// Copies the files, then, when recursive, each subfolder into a same-named subfolder. CopyTo
    /// does not overwrite, so an existing target file throws; the catch logs it and abandons the
    /// rest of that level.
    /// </summary>
    private static void CopyToDirectory(string sourceDir, string destinationDir, bool recursive)
    {
        try
        {
            var dir = new DirectoryInfo(sourceDir);
            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!Directory.Exists(destinationDir))
            {
                Directory.CreateDirectory(destinationDir);
            }

            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetFilePath);
            }

            if (recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyToDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }
        catch(Exception e)
        {
            Debug.LogError("Error copy to directory: " + e.ToString());
        }
    }
    /// <summary>
    /// A missing file or a read or parse error leaves data null; with bCreateIfNotAvaliable, a new
    /// defaulted object replaces it. PostLoad runs on any non-null result. The callback is invoked
    /// before Load returns, possibly with null.
    /// </summary>
    public override void Load<T>(Action<T> onLoadedFile, string fileName, string path, bool bFriendly = true, bool bCreateIfNotAvaliable = true)
    {
        T data = default(T);
        string fullPath = GetFullSavePath() + path + fileName + FILE_TYPE;

        try //Sometimes things go wrong
        {
            if (File.Exists(fullPath))
            {
                 //Remove read-only 
                FileAttributes attributes = File.GetAttributes(fullPath);
                // Clears only the ReadOnly bit and keeps the other attributes, before the file is
                // opened.
                attributes = attributes & ~FileAttributes.ReadOnly;
                File.SetAttributes(fullPath, attributes);

                if (bFriendly)
                {
                    using (StreamReader reader = new StreamReader(fullPath))
                    {
                        string json = reader.ReadToEnd();

                        data = JsonUtility.FromJson<T>(json);
                    }
                }
                else
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    // Restricts the types binary reading may create; a rejected type throws, is
                    // logged below, and leaves data null.
                    bf.Binder = new SaveTypeBinder();
                    using (FileStream fs = File.Open(fullPath, FileMode.OpenOrCreate, FileAccess.Read))
                    {
                        data = (T)bf.Deserialize(fs);
                    }
                }
            }
        }
        catch(Exception e)
        {
            Debug.LogError("Something went wrong with loading type " + typeof(T) + " at path "+ fullPath + " : Error Log: " + e.ToString());
        }

        //Always call this if it's valid
        if (data == null && bCreateIfNotAvaliable)
        {
            data = new T();
            data.Default();
        }

        if(data != null)
        {
            data.PostLoad();
        }
        if(onLoadedFile != null)
        {
            onLoadedFile(data);
        }
    }
    /// <summary>
    /// Skips null data and data failing IsValid, then calls PreSave. The data is written to
    /// fileName + "_Temp.sav" in the same folder, and that file is copied over the target with
    /// overwrite, so the target is replaced only after a complete write. The finally block deletes
    /// the temp file either way.
    /// </summary>
    public override void Save<T>(T file, string fileName, string path, bool bFriendly = true)
    {
        if(file == null)
        {
            return;
        }

        if(!file.IsValid())
        {
            Debug.LogError("Save file is corrupted, not saving: "+fileName);
            return;
        }

        file.PreSave();

        string directoryPath = GetFullSavePath() + path;
        string tempFilePath = directoryPath + fileName + "_Temp.sav"; //Write to a temp file, then copy to actual file to avoid corruption

        try
        {
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // From here directoryPath holds the target file, e.g. ".../GameSaves/" + "SaveInfo" +
            // ".sav".
            directoryPath = directoryPath + fileName + FILE_TYPE;

            if (bFriendly)
            {
                using (StreamWriter writer = new StreamWriter(tempFilePath))
                {
                    string json = JsonUtility.ToJson(file, true);
                    writer.Write(json);
                }
            }
            else
            {
                BinaryFormatter bf = new BinaryFormatter();
                using (FileStream fs = File.Open(tempFilePath, FileMode.Create, FileAccess.Write))
                {
                    bf.Serialize(fs, file);
                }
            }

            if(File.Exists(tempFilePath))
            {
                File.Copy(tempFilePath, directoryPath, true);
            }
        }
        catch(Exception e)
        {
            Debug.LogError(e.ToString());
        }
        finally
        {
            if(File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }
        }
    }
    /// <summary>
    /// The path matches GetFullSavePath + path when the user path is not null. The folder is
    /// deleted recursively if present, and onComplete runs even when nothing existed. An exception
    /// from Directory.Delete propagates and skips onComplete.
    /// </summary>
    public override void DeleteDirectory(string path, Action onComplete)
    {
        string fullPath = GetPersistentSavePath() + GetUserPath() + path;

        Debug.Log("Deleting directory at " + path);

        if (Directory.Exists(fullPath))
        {
            Directory.Delete(fullPath, true);
        }

        if(onComplete != null)
        {
            onComplete();
        }
    }
    /// <summary>
    /// The 64-bit Steam ID, written in decimal, becomes the per-user folder; without Steam the base
    /// folder name is used.
    /// </summary>
    public override string GetUserPath()
    {
        if(SteamClient.IsValid)
        {
            return "/" + Convert.ToString(SteamClient.SteamId.Value) + "/";
        }

        return base.GetUserPath();
    }
    /// <summary>
    /// BinaryFormatter asks this binder for every type it reads. A type that does not resolve or is
    /// not allowed throws SerializationException, which the reading methods above catch and log.
    /// </summary>
    private sealed class SaveTypeBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType(typeName + ", " + assemblyName);
            if (type == null || !IsAllowed(type))
            {
                throw new SerializationException("Type not allowed in save data: " + typeName);
            }
            return type;
        }

        private bool IsAllowed(Type type)
        {
            // Arrays are judged by their element type. Generic types are judged by every type
            // argument and then by their open definition, e.g. List<int> passes because int is
            // primitive and List<> is in System.Collections.Generic.
            if (type.IsArray)
            {
                return IsAllowed(type.GetElementType());
            }
            if (type.IsGenericType)
            {
                foreach (Type arg in type.GetGenericArguments())
                {
                    if (!IsAllowed(arg))
                    {
                        return false;
                    }
                }
                type = type.GetGenericTypeDefinition();
            }
            // The save data's own types live in this assembly.
            if (type.Assembly == typeof(ComputerSaveGameManager).Assembly)
            {
                return true;
            }
            // Nullable<> is compared here because a closed Nullable<int> was reduced to its
            // definition above, after int passed.
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(Nullable<>))
            {
                return true;
            }
            // Any other type is accepted only from System.Collections.Generic, e.g. Dictionary<,>
            // once its arguments have passed.
            return type.Namespace == "System.Collections.Generic";
        }
    }
}
