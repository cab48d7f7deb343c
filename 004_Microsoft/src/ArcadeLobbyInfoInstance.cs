/*
 * Holds and replicates the arcade lobby's shared selection: mode, mod ID or official mode index,
 * and map index. The server changes it through ServerSetArcadeMode, which sends the serialized
 * data to all connections one frame later, or applies it locally when not connected. Clients
 * accept updates only from the host. OnLobbyInfoUpdated handles every applied update: it starts a
 * workshop download when the mod ID is numeric, uses other IDs as local paths, and passes the
 * directory to UpdateModChange. UpdateModChange loads one mod at a time and defers a change that
 * arrives mid-load. Each loaded mod is reported back to the server, which keeps the newest report
 * per connection, and Game mode launches once everything is ready.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using HawkNetworking;
using Steamworks.Ugc;
using UMod;
using UnityEngine;

public class ArcadeLobbyInfoInstance : MonoBehaviour
{
    public delegate void ArcadeActiveModeInfoCallback(ArcadeActiveModeInfo modeInfo);

    public delegate void ArcadeLobbyInfoPlayerModDownloadUpdate(HawkConnection connection, ModDownloadProgressData progressData);

    public delegate void ArcadeLobbyInfoUpdated(ArcadeLobbyInfoData infoData);


    /// <summary>
    /// Message ids for lobby info and download progress, both routed in OnHawkMessageRecieved.
    /// </summary>
    private const byte ARCADE_LOBBY_INFO_UPDATE_ID = 111;

    private const byte ARCADE_LOBBY_MODDOWNLOAD_ID = 112;

    private ArcadeLobbyInfoData lobbyData = new ArcadeLobbyInfoData();

    private Coroutine serverUpdateLobbyInfoCoroutine;

    /// <summary>
    /// Server side: the newest progress report per connection, replaced only by a higher refCount.
    /// </summary>
    private Dictionary<HawkConnection, ModDownloadProgressData> playersCurrentModDownloaded = new Dictionary<HawkConnection, ModDownloadProgressData>();

    /// <summary>
    /// Currently loaded mod; unloaded when the directory changes and in OnDestroy.
    /// </summary>
    private ModHost activeMod;

    /// <summary>
    /// Set when the directory changes during a load; OnModLoaded then reruns UpdateModChange so the
    /// newest directory wins.
    /// </summary>
    private bool bPendingModChanging;

    private bool bLoadingMod;

    /// <summary>
    /// True when the last load returned no ModHost; ORed into every progress report sent.
    /// </summary>
    private bool bError;

    private string activeModDirectory;

    /// <summary>
    /// Mod ID seen at the previous update, so a download restarts only when the ID actually
    /// changes.
    /// </summary>
    private string previousActiveModID;

    private ArcadeActiveModeInfo modeInfo;

    /// <summary>
    /// Lets LaunchMode act once per Game session; cleared whenever the mode is not Game.
    /// </summary>
    private bool bHasLaunched;

    /// <summary>
    /// Starts false, so the first finished load of a non-arcade scene counts as a transition and
    /// clears the mode.
    /// </summary>
    private bool bPreviousNotInArcade;

    /// <summary>
    /// Static, so every report from this process gets the next value, whichever instance sends it.
    /// </summary>
    private static int PreviousRefCount = 0;

    /// <summary>
    /// Directory last acted on by UpdateModChange, compared to detect changes.
    /// </summary>
    private string previousActiveModPath;

    public event ArcadeLobbyInfoPlayerModDownloadUpdate onServerPlayerModDownloadUpdate;

    public event ArcadeActiveModeInfoCallback onActiveModeInfoUpdated;

    public event ArcadeLobbyInfoUpdated onLobbyInfoUpdated;

    private void OnEnable()
    {
        // Network events are hooked only if a network manager exists; scene and downloader events
        // are always hooked.
        if (HawkNetworkManager.DefaultInstance)
        {
            HawkNetworkManager hawkNetworkManager = HawkNetworkManager.DefaultInstance;
            hawkNetworkManager.onMessageRecieved += OnHawkMessageRecieved;
            HawkNetworkManager.DefaultInstance.onPlayerAccepted += OnServerPlayerAccepted;
        }
        HawkSceneManager.onFinishedAllSceneLoadingAsync += OnFinishedAllSceneLoadingAsync;
        HawkSceneManager.onPreLoadActiveScene += OnPreLoadActiveScene;
        UnitySingleton<ModDownloader>.Instance.onModProgressUpdated += new ModDownloader.ModDownloaderProgress(OnModProgressUpdated);
        UnitySingleton<ModDownloader>.Instance.onModFailedDownload += new ModDownloader.ModDownloaderCallback(OnModFailedDownload);
        UnitySingleton<ModDownloader>.Instance.onModStartedDownload += new ModDownloader.ModDownloaderCallback(OnModStartedDownload);
        UnitySingleton<ModDownloader>.Instance.onModSuccessfullyDownloaded += new ModDownloader.ModDownloaderCallback(OnModSuccessfullyDownloaded);
        UnitySingleton<ModDownloader>.Instance.onModRefusedToDownload += new ModDownloader.ModDownloaderCallback(OnModRefusedToDownload);
    }

    private void OnDisable()
    {
        if (HawkNetworkManager.DefaultInstance)
        {
            HawkNetworkManager hawkNetworkManager = HawkNetworkManager.DefaultInstance;
            hawkNetworkManager.onMessageRecieved -= OnHawkMessageRecieved;
            HawkNetworkManager.DefaultInstance.onPlayerAccepted -= OnServerPlayerAccepted;
        }
        HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnFinishedAllSceneLoadingAsync;
        HawkSceneManager.onPreLoadActiveScene -= OnPreLoadActiveScene;
        if (UnitySingleton<ModDownloader>.InstanceExists)
        {
            UnitySingleton<ModDownloader>.GetRawInstance().onModProgressUpdated -= new ModDownloader.ModDownloaderProgress(OnModProgressUpdated);
            UnitySingleton<ModDownloader>.GetRawInstance().onModFailedDownload -= new ModDownloader.ModDownloaderCallback(OnModFailedDownload);
            UnitySingleton<ModDownloader>.GetRawInstance().onModStartedDownload -= new ModDownloader.ModDownloaderCallback(OnModStartedDownload);
            UnitySingleton<ModDownloader>.GetRawInstance().onModSuccessfullyDownloaded -= new ModDownloader.ModDownloaderCallback(OnModSuccessfullyDownloaded);
            UnitySingleton<ModDownloader>.GetRawInstance().onModRefusedToDownload -= new ModDownloader.ModDownloaderCallback(OnModRefusedToDownload);
        }
    }

    private void OnDestroy()
    {
        if (UnitySingleton<ModManager>.InstanceExists)
        {
            UnitySingleton<ModManager>.Instance.UnloadMod(activeMod);
        }
    }

    private void OnFinishedAllSceneLoadingAsync()
    {
        // Runs only outside the lobby scene. It marks the state as not in arcade unless the active
        // scene is one of the official mode scenes, and sets mode None only when that state flips
        // to not in arcade.
        if (!IsInLobbyScene())
        {
            bool bNotInArcade = true;
            LoadUnloadSceneData activeSceneData = HawkSceneManager.GetActiveSceneData();
            AllArcadeOfficalModesData allArcadeOfficalModesData = UnitySingleton<PersistentContentManager>.Instance.GetAllArcadeOfficalModesData();
            if (allArcadeOfficalModesData != null && activeSceneData != null && allArcadeOfficalModesData.IsSceneAMode(activeSceneData.GetPathRaw()))
            {
                bNotInArcade = false;
            }
            if (bPreviousNotInArcade != bNotInArcade)
            {
                bPreviousNotInArcade = bNotInArcade;
                if (bNotInArcade)
                {
                    ServerSetArcadeMode(ArcadeMode.None, null);
                }
            }
        }
    }

    private void OnPreLoadActiveScene(LoadUnloadSceneData sceneData)
    {
    }

    public void ServerSetArcadeMode(ArcadeMode arcadeMode)
    {
        // Keeps the stored selection and changes only the mode.
        ServerSetArcadeMode(arcadeMode, lobbyData.activeModID, lobbyData.officalArcadeModeIndex, lobbyData.mapIndex);
    }

    public void ServerSetArcadeMode(ArcadeMode arcadeMode, string activeModID = null, int officalArcadeMode = -1, int mapIndex = -1)
    {
        // Offline and not the server, the data is reset locally. A connected client gets no
        // branch, so nothing changes.
        if (!HawkNetworkManager.DefaultInstance.IsServer() && !HawkNetworkManager.DefaultInstance.IsConnected())
        {
            ResetModeInfo();
            lobbyData = new ArcadeLobbyInfoData();
            OnLobbyInfoUpdated();
        }
        else if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            lobbyData.arcadeMode = arcadeMode;
            // An official mode index takes precedence and drops any mod ID.
            if (officalArcadeMode != -1)
            {
                activeModID = null;
            }
            // The session stays joinable in every mode except Game.
            HawkNetworkManager.DefaultInstance.SetJoinable(this, arcadeMode != ArcadeMode.Game);
            switch (arcadeMode)
            {
                case ArcadeMode.None:
                    // None clears the selection: ID "" and both indices -1.
                    lobbyData.activeModID = "";
                    lobbyData.officalArcadeModeIndex = -1;
                    lobbyData.mapIndex = -1;
                    break;
                case ArcadeMode.Lobby:
                    lobbyData.activeModID = activeModID;
                    lobbyData.officalArcadeModeIndex = officalArcadeMode;
                    lobbyData.mapIndex = mapIndex;
                    break;
                case ArcadeMode.Game:
                    lobbyData.activeModID = activeModID;
                    lobbyData.officalArcadeModeIndex = officalArcadeMode;
                    lobbyData.mapIndex = mapIndex;
                    break;
            }
            ServerUpdateLobbyInfo();
        }
    }

    private void ServerUpdateLobbyInfo()
    {
        // Restarting the coroutine means several changes within one frame send a single update.
        if (serverUpdateLobbyInfoCoroutine != null)
        {
            StopCoroutine(serverUpdateLobbyInfoCoroutine);
        }
        serverUpdateLobbyInfoCoroutine = StartCoroutine(ServerUpdateLobbyInfo_Enumerator());
    }

    public void ServerTestAMod(string path)
    {
        ServerSetArcadeMode(ArcadeMode.Game, path);
    }

    private IEnumerator ServerUpdateLobbyInfo_Enumerator()
    {
        yield return null;
        // updateIndex rises once per send. OnLobbyInfoUpdated is called here only when not
        // connected.
        lobbyData.updateIndex++;
        if (HawkNetworkManager.DefaultInstance.IsConnected())
        {
            HawkNetworkManager.DefaultInstance.HawkSendMessageAll(HawkDeliveryMethod.Reliable, ARCADE_LOBBY_INFO_UPDATE_ID, lobbyData.SerializeNonAlloc());
        }
        else
        {
            OnLobbyInfoUpdated();
        }
        // Cleared so the next call does not stop a coroutine that has already finished.
        serverUpdateLobbyInfoCoroutine = null;
    }

    private void OnModRefusedToDownload(string modid)
    {
    }

    private void OnModStartedDownload(string modid)
    {
    }

    private void OnModFailedDownload(string modid)
    {
    }

    private void OnModSuccessfullyDownloaded(string modid)
    {
        // A finished download leads to looking up the installed directory.
        OnSteamUpdateModDirectory(modid);
    }

    private void OnModEverythingReady(string modid)
    {
        ModDownloadProgressData progressData = default(ModDownloadProgressData);
        progressData.modid = modid;
        // Same 1.1 progress value the official-mode path sends once nothing is left to fetch.
        progressData.progress = 1.1f;
        SendModDownloadProgressToServer(HawkDeliveryMethod.Reliable, progressData);
        SteamUpdateModInfo(modid);
    }

    private async void SteamUpdateModInfo(string modid)
    {
        // Queries the user's subscribed items filtered to this file ID, page by page from page 1,
        // until the accumulated count reaches TotalCount; one matching item takes one page.
        if (ulong.TryParse(modid, out var publishedFileID))
        {
            int pageIndex = 0;
            int count = 0;
            bool bLooping = true;
            List<Item> results = new List<Item>();
            Query query = Query.All.WhereUserSubscribed(Steamworks.SteamClient.SteamId).WithFileId(publishedFileID);
            while (bLooping)
            {
                pageIndex++;
                Task<ResultPage?> task = query.GetPageAsync(pageIndex);
                await task;
                count += task.Result.Value.ResultCount;
                bLooping = count < task.Result.Value.TotalCount;
                results.AddRange(task.Result.Value.Entries);
            }
            // The await can outlast a selection change, so results apply only if this mod is still
            // active.
            if (lobbyData.activeModID == modid && results.Count > 0)
            {
                Item item = results[0];
                if (modeInfo == null)
                {
                    modeInfo = new ArcadeActiveModeInfo();
                }
                modeInfo.title = item.Title;
                modeInfo.description = item.Description;
                modeInfo.textureObject = item.PreviewImageUrl;
                OnActiveModeInfoUpdated();
            }
        }
    }

    private void UpdateModeInfo()
    {
        // Only for official modes. After persistent content loads, it fills the title,
        // description, map scene data and preview texture from the map at mapIndex; the texture is
        // null when there is no map.
        if (lobbyData.officalArcadeModeIndex != -1)
        {
            UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(delegate
            {
                AllArcadeOfficalModesData allArcadeOfficalModesData = UnitySingleton<PersistentContentManager>.Instance.GetAllArcadeOfficalModesData();
                if (allArcadeOfficalModesData)
                {
                    ArcadeOfficalModeData arcadeModeAtIndex = allArcadeOfficalModesData.GetArcadeModeAtIndex(lobbyData.officalArcadeModeIndex);
                    if (arcadeModeAtIndex)
                    {
                        ArcadeOfficalModeSceneData officalMap = null;
                        if (modeInfo == null)
                        {
                            modeInfo = new ArcadeActiveModeInfo();
                        }
                        officalMap = arcadeModeAtIndex.GetMap(lobbyData.mapIndex);
                        modeInfo.title = arcadeModeAtIndex.GetTitle();
                        modeInfo.sceneData = officalMap;
                        modeInfo.description = arcadeModeAtIndex.GetDescription();
                        modeInfo.textureObject = ((officalMap != null) ? officalMap.GetPreviewTextureReference() : null);
                        OnActiveModeInfoUpdated();
                    }
                }
            });
        }
    }

    private void ResetModeInfo()
    {
        modeInfo = null;
        OnActiveModeInfoUpdated();
    }

    private void OnActiveModeInfoUpdated()
    {
        // Listeners receive null after ResetModeInfo.
        this.onActiveModeInfoUpdated?.Invoke(modeInfo);
    }

    private async void OnSteamUpdateModDirectory(string modid)
    {
        if (ulong.TryParse(modid, out var publishedFileId))
        {
            Item? result = await Item.GetAsync(publishedFileId, 1800);
            // The installed directory is applied only when the item is found with a non-empty
            // directory; anything else only logs.
            if (result.HasValue && !string.IsNullOrEmpty(result.Value.Directory))
            {
                activeModDirectory = result.Value.Directory;
                UpdateModChange();
            }
            else
            {
                Debug.LogError("Something has gone wrong");
            }
        }
        else
        {
            Debug.LogError("Something has gone wrong");
        }
    }

    private void OnServerPlayerAccepted(HawkConnection connection)
    {
        // A newly accepted connection receives the current data directly unless the mode is None.
        if (lobbyData.arcadeMode != ArcadeMode.None)
        {
            HawkNetworkManager.DefaultInstance.HawkSendMessage(HawkDeliveryMethod.Reliable, ARCADE_LOBBY_INFO_UPDATE_ID, lobbyData.SerializeNonAlloc(), connection);
        }
    }

    private void OnLobbyInfoUpdated()
    {
        // Repeated on receivers so an official index always clears a mod ID.
        if (lobbyData.officalArcadeModeIndex != -1)
        {
            lobbyData.activeModID = null;
        }
        if (lobbyData.arcadeMode != ArcadeMode.Game)
        {
            bHasLaunched = false;
        }
        // A numeric ID is a workshop mod. If it changed, mode info and directory are cleared and
        // the download restarts; OnSteamUpdateModDirectory sets the directory later.
        if (ulong.TryParse(lobbyData.activeModID, out var _))
        {
            ModDownloader instance = UnitySingleton<ModDownloader>.Instance;
            if (previousActiveModID != lobbyData.activeModID)
            {
                ResetModeInfo();
                activeModDirectory = null;
                instance.StopDownloadingMod();
                instance.StartDownloadingMod(lobbyData.activeModID, bAskPromptIfNotDownloaded: true);
            }
        }
        else if (string.IsNullOrEmpty(lobbyData.activeModID) || HawkNetworkManager.DefaultInstance.IsServer() || !HawkNetworkManager.DefaultInstance.IsConnected())
        {
            activeModDirectory = lobbyData.activeModID;
        }
        else
        {
            activeModDirectory = null;
        }
        // Updated only after the comparison above.
        previousActiveModID = lobbyData.activeModID;
        // Official modes report ready at once since nothing is downloaded.
        if (lobbyData.officalArcadeModeIndex != -1)
        {
            UpdateModeInfo();
            ModDownloadProgressData progressData = default(ModDownloadProgressData);
            progressData.modid = null;
            progressData.progress = 1.1f;
            SendModDownloadProgressToServer(HawkDeliveryMethod.Reliable, progressData);
        }
        else if (string.IsNullOrEmpty(lobbyData.activeModID))
        {
            ResetModeInfo();
        }
        // Runs on every update; an unchanged directory goes straight to OnModLoaded, which reports
        // ready and may launch.
        UpdateModChange();
        if (lobbyData.arcadeMode == ArcadeMode.Game)
        {
            // LaunchMode skips while loading or downloading; OnModLoaded retries when the load
            // completes.
            LaunchMode();
        }
        this.onLobbyInfoUpdated?.Invoke(lobbyData);
    }

    private void OnModProgressUpdated(ModDownloadProgressData progressData)
    {
        SendModDownloadProgressToServer(HawkDeliveryMethod.Reliable, progressData);
    }

    private void OnServerModDownloadProgressUpdated(HawkConnection sender, ModDownloadProgressData downloadProgress)
    {
        // The first report from a sender is always stored. Later ones are kept only if their
        // refCount is strictly higher; equal or older ones are dropped without raising the event.
        if (playersCurrentModDownloaded.TryGetValue(sender, out var value))
        {
            if (value.refCount < downloadProgress.refCount)
            {
                playersCurrentModDownloaded[sender] = downloadProgress;
            }
            else
            {
                return;
            }
        }
        else
        {
            playersCurrentModDownloaded.Add(sender, downloadProgress);
        }
        this.onServerPlayerModDownloadUpdate?.Invoke(sender, downloadProgress);
    }

    private void SendModDownloadProgressToServer(HawkDeliveryMethod deliveryMethod, ModDownloadProgressData downloadProgress)
    {
        // A load error sticks to every later report.
        downloadProgress.bError |= bError;
        // Each send takes the next counter value, so the server can drop reports that arrive out
        // of order.
        PreviousRefCount = (downloadProgress.refCount = PreviousRefCount + 1);
        HawkNetworkManager.DefaultInstance.HawkSendMessageServer(deliveryMethod, ARCADE_LOBBY_MODDOWNLOAD_ID, downloadProgress.SerializeNonAlloc());
    }

    private void UpdateModChange()
    {
        // While a load is in flight, a different directory only sets the pending flag.
        if (bLoadingMod)
        {
            if (previousActiveModPath != activeModDirectory)
            {
                bPendingModChanging = true;
            }
            return;
        }
        if (previousActiveModPath != activeModDirectory)
        {
            // The path is recorded and the old mod unloaded before the lobby-scene check, so
            // outside the lobby a change only unloads.
            previousActiveModPath = activeModDirectory;
            if (activeMod != null)
            {
                UnitySingleton<ModManager>.Instance.UnloadMod(activeMod);
                activeMod = null;
            }
            if (!IsInLobbyScene())
            {
                return;
            }
            if (!string.IsNullOrEmpty(activeModDirectory))
            {
                string modPath = null;
                FileAttributes attributes = global::System.IO.File.GetAttributes(activeModDirectory);
                // A directory must hold exactly one .wobblymod file, otherwise the change logs and
                // stops; a file path is used as is. An empty directory loads nothing and does not
                // reach OnModLoaded.
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    string[] files = global::System.IO.Directory.GetFiles(activeModDirectory, "*.wobblymod");
                    if (files == null || files.Length != 1)
                    {
                        Debug.LogError("Mod: " + activeModDirectory + " either has no or more then 1 mod file");
                        return;
                    }
                    modPath = files[0];
                }
                else
                {
                    modPath = activeModDirectory;
                }
                bLoadingMod = true;
                UnitySingleton<ModManager>.Instance.LoadModRaw(modPath, delegate(ModHost x)
                {
                    // The callback records failure, clears the loading flag and stores the host
                    // before OnModLoaded runs.
                    bError = !x;
                    bLoadingMod = false;
                    activeMod = x;
                    OnModLoaded();
                });
            }
        }
        else
        {
            OnModLoaded();
        }
    }

    private void OnModLoaded()
    {
        // A change queued during the load is handled first; readiness is reported only for the
        // final directory.
        if (bPendingModChanging)
        {
            bPendingModChanging = false;
            UpdateModChange();
        }
        else
        {
            OnModEverythingReady(lobbyData.activeModID);
            if (lobbyData.arcadeMode == ArcadeMode.Game)
            {
                LaunchMode();
            }
        }
    }

    private void LaunchMode()
    {
        // Launches only once, with no pending change, no load in progress and no download under
        // way. The server starts the official mode at mapIndex after content loads, and any loaded
        // mod opens its default scene.
        if (!bHasLaunched && !bPendingModChanging && !bLoadingMod && string.IsNullOrEmpty(UnitySingleton<ModDownloader>.Instance.GetCurrentlyDownloadingModID()))
        {
            Debug.Log("Launching mod");
            bHasLaunched = true;
            HawkSceneManager.ClearSubScenes();
            if (HawkNetworkManager.DefaultInstance.IsServer() && lobbyData.officalArcadeModeIndex != -1)
            {
                UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(delegate
                {
                    AllArcadeOfficalModesData allArcadeOfficalModesData = UnitySingleton<PersistentContentManager>.Instance.GetAllArcadeOfficalModesData();
                    if (allArcadeOfficalModesData != null)
                    {
                        ArcadeOfficalModeData arcadeModeAtIndex = allArcadeOfficalModesData.GetArcadeModeAtIndex(lobbyData.officalArcadeModeIndex);
                        if (arcadeModeAtIndex != null)
                        {
                            arcadeModeAtIndex.ServerPlay(lobbyData.mapIndex);
                        }
                    }
                });
            }
            if (activeMod != null)
            {
                UnitySingleton<ModManager>.Instance.LoadAndActivateDefaultScene(activeMod);
            }
        }
    }

    private void OnHawkMessageRecieved(HawkConnection sender, int messageid, global::System.ArraySegment<byte> data)
    {
        // Messages with any other id are ignored.
        if (messageid == ARCADE_LOBBY_INFO_UPDATE_ID)
        {
            ClientRecievedLobbyInfo(sender, messageid, data);
        }
        else if (messageid == ARCADE_LOBBY_MODDOWNLOAD_ID)
        {
            ClientRecievedDownloadProgress(sender, messageid, data);
        }
    }

    private void ClientRecievedDownloadProgress(HawkConnection sender, int messageid, global::System.ArraySegment<byte> data)
    {
        // Progress reports are accepted from any sender. The pooled reader is always returned in
        // finally, and decode errors are only logged.
        HawkNetReader reader = SerializerDeserializerExtensions.PopReader();
        try
        {
            reader.Replace(data.Array, data.Count);
            reader.SeekZero();
            ModDownloadProgressData downloadProgress = default(ModDownloadProgressData);
            downloadProgress.Deserialize(reader);
            OnServerModDownloadProgressUpdated(sender, downloadProgress);
        }
        catch (global::System.Exception e)
        {
            Debug.LogError(e.ToString());
        }
        finally
        {
            SerializerDeserializerExtensions.PushReader(reader);
        }
    }

    private void ClientRecievedLobbyInfo(HawkConnection sender, int messageid, global::System.ArraySegment<byte> data)
    {
        // Only the host may overwrite lobbyData, which is replaced in place before
        // OnLobbyInfoUpdated runs.
        if (sender.IsHost)
        {
            HawkNetReader reader = SerializerDeserializerExtensions.PopReader();
            try
            {
                reader.Replace(data.Array, data.Count);
                reader.SeekZero();
                lobbyData.Deserialize(reader);
                OnLobbyInfoUpdated();
            }
            catch (global::System.Exception e)
            {
                Debug.LogError(e.ToString());
            }
            finally
            {
                SerializerDeserializerExtensions.PushReader(reader);
            }
        }
    }

    public bool IsInLobbyScene()
    {
        // True in the Arcade_Lobby scene, or anywhere under the editor fake server.
        if (UnitySingleton<GameInstance>.Instance.GetActiveLoadScene() != LoadScene.Arcade_Lobby)
        {
            return WobblyNetworkManager.Instance.GetServerType() == WobblyNetworkManager.ServerType.EditorFakeServer;
        }
        return true;
    }

    public ArcadeLobbyInfoData GetLobbyInfoData()
    {
        return lobbyData;
    }

    public ArcadeMode GetArcadeMode()
    {
        return lobbyData.arcadeMode;
    }

    public bool IsLobbyModeValid()
    {
        return lobbyData.IsValid();
    }

    public bool IsLobbyUsingMods()
    {
        return !string.IsNullOrEmpty(lobbyData.activeModID);
    }

    public bool IsValidMode()
    {
        // Valid with a numeric workshop ID or a set official index.
        if (!IsValidModIdForOnline())
        {
            return IsValidOfficalMode();
        }
        return true;
    }

    public bool IsValidModIdForOnline()
    {
        ulong result;
        return ulong.TryParse(lobbyData.activeModID, out result);
    }

    public bool IsValidOfficalMode()
    {
        return lobbyData.officalArcadeModeIndex != -1;
    }

    public ModDownloadProgressData ServerGetConnectionModDownloadProgress(HawkConnection connection)
    {
        // Returns the default struct when the connection is null or has no report yet.
        if (connection != null && playersCurrentModDownloaded != null && playersCurrentModDownloaded.TryGetValue(connection, out var value))
        {
            return value;
        }
        return default(ModDownloadProgressData);
    }

    public ArcadeActiveModeInfo GetActiveModeInfo()
    {
        return modeInfo;
    }
}
