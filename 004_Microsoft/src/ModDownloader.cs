/*
 * Downloads one Steam Workshop item at a time and reports start, progress, refusal, success,
 * failure and stop through public delegates. StartDownloadingMod resets the flags and creates a
 * fresh cancellation source. An async chain then checks the safety tip, parses the numeric id,
 * fetches item details, optionally asks the player, and finally subscribes and downloads. Refusal,
 * success and failure each end in StopDownloadingMod, which clears the busy flag and cancels the
 * token.
 */
using System.Threading;
using System.Threading.Tasks;
using Steamworks.Ugc;
using UnityEngine;

/// <summary>
/// Class to handle downloading mod files
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.Global, false, "", false, true)]
public class ModDownloader : UnitySingleton<ModDownloader>
{
    public delegate void ModDownloaderCallback(string modid);
    public delegate void ModDownloaderProgress(ModDownloadProgressData progressData);

    public ModDownloaderCallback onModStartedDownload;
    public ModDownloaderCallback onModStoppedDownload;
    public ModDownloaderCallback onModRefusedToDownload;
    public ModDownloaderProgress onModProgressUpdated;
    public ModDownloaderCallback onModSuccessfullyDownloaded;
    public ModDownloaderCallback onModFailedDownload;

    private CancellationTokenSource tokenSource;

    private bool bDownloadingMod = false;
    private string downloadingModID = null;
    private bool bError = false;
    private bool bRefusedModDownload = false;

    /// <summary>
    /// Start the download of a mod
    /// </summary>
    /// <param name="bAskPromptIfNotDownloaded">If this is false the player didn't require to ask if they want to download the mod.</param>
    public void StartDownloadingMod(string modid, bool bAskPromptIfNotDownloaded)
    {
        // A second request while one is active is logged and ignored, not queued.
        if (bDownloadingMod)
        {
            Debug.LogError("You can only download one mod at a time");
            return;
        }

        bError = false;
        bRefusedModDownload = false;
        downloadingModID = modid;
        bDownloadingMod = true;

        //Generate a new token
        if (tokenSource != null)
        {
            // Any earlier source is cancelled so a download still running from a previous request
            // stops; that download keeps its own reference for the check after its await.
            tokenSource.Cancel();
            tokenSource.Dispose();
        }
        tokenSource = new CancellationTokenSource();

        onModStartedDownload?.Invoke(modid);

        SteamStartDownloadingMod(modid, bAskPromptIfNotDownloaded);
    }
    private async void SteamStartDownloadingMod(string modid, bool bAskPromptIfNotDownloaded)
    {
        WobblyNetworkErrorData wobblyNetworkData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
        // If the error data or save info is not available, this returns with no event and
        // bDownloadingMod stays true, so further starts are rejected until StopDownloadingMod
        // runs.
        if (!wobblyNetworkData)
        {
            return;
        }

        SaveInfoData saveInfoData = SaveGameManager.Instance.GetSaveInfoData();
        if (saveInfoData == null)
        {
            return;
        }

        // Until the player has accepted the safety tip, accepting re-enters this method from the
        // top and declining counts as a refusal.
        if (!saveInfoData.bModSafetyTip)
        {
            ModManager.CheckShowModSafetyTip(() => SteamStartDownloadingMod(modid, bAskPromptIfNotDownloaded), () => ModRefusedToDownload(modid));
            return;
        }

        // The id must parse as an unsigned 64-bit number; "abc" or "-5" fails the download at
        // once.
        if (!ulong.TryParse(modid, out ulong modPublishedId))
        {
            Debug.LogError("Something went wrong downloading modid: " + modid + " this is not an id");

            ModFailedToDownload(modid);
            return;
        }

        Item? itemInfo = await Steamworks.Ugc.Item.GetAsync((Steamworks.Data.PublishedFileId)modPublishedId, 1800);


        // No value means Steam returned no details for the id, which is reported as a failure.
        if (itemInfo.HasValue)
        {
            //If true ask the player if they want to download the mod
            if (bAskPromptIfNotDownloaded)
            {
                // The prompt appears only when the caller asked for it and the player is not yet
                // subscribed; otherwise the download starts directly.
                if (!itemInfo.Value.IsSubscribed)
                {
                    //Set the value to negitave point 1 so it doesn't show on the UI
                    DownloadingModUpdated(modid, -0.1f);

                    string title = wobblyNetworkData.ui_downloadModFromServerPrompt.title.GetLocalizedString(itemInfo.Value.Title);
                    string desc = wobblyNetworkData.ui_downloadModFromServerPrompt.description.GetLocalizedString();
                    string yes = wobblyNetworkData.ui_yes.GetLocalizedString();
                    string no = wobblyNetworkData.ui_no.GetLocalizedString();

                    // Yes continues to the download with the fetched item; No goes through
                    // ModRefusedToDownload, which sends a progress update flagged as refused and
                    // then stops.
                    UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(title, desc,
                        new PromptButtonAction(yes, () =>
                        {
                            SteamStartDownloadingMod_Internal(modid, itemInfo);

                        }),
                        new PromptButtonAction(no, () => ModRefusedToDownload(modid)));

                    return;
                }
            }


            SteamStartDownloadingMod_Internal(modid, itemInfo);
        }
        else
        {
            Debug.LogError("Cannot find mod with id: " + modid);
            ModFailedToDownload(modid);
            return;
        }
    }

    /// <summary>
    /// Preform a download
    /// </summary>
    private async void SteamStartDownloadingMod_Internal(string modid, Item? itemInfo)
    {
        if (!itemInfo.HasValue)
        {
            return;
        }

        // Private items need the player as owner, friends-only items the owner or a friend, and an
        // item reporting a download amount of 1 or more passes regardless. The checks run in order
        // and each overwrites the result of the previous one.
        bool bCanDownload = true;

        if (modid == null)
        {
            return;
        }

        if (itemInfo.Value.IsPrivate)
        {
            if (itemInfo.Value.Owner.IsMe)
            {
                bCanDownload = true;
            }
            else
            {
                bCanDownload = false;
                Debug.LogError("Can't download this mod because it is private");
            }
        }

        if (itemInfo.Value.IsFriendsOnly)
        {
            if (itemInfo.Value.Owner.IsMe || itemInfo.Value.Owner.IsFriend)
            {
                bCanDownload = true;
            }
            else
            {
                bCanDownload = false;
                Debug.LogError("Can't download this mod because it is friendsonly and you aren't friends with them");
            }
        }

        if (itemInfo.Value.DownloadAmount >= 1.0f)
        {
            bCanDownload = true;
        }


        if (bCanDownload)
        {
            await itemInfo.Value.Subscribe();

            CancellationTokenSource downloadTokenSource = tokenSource;
            Task<bool> task = itemInfo.Value.DownloadAsync((progress) =>
            {
                // Each progress callback forwards to onModProgressUpdated along with the current
                // error and refusal flags.
                DownloadingModUpdated(modid, progress);
            }, 60, tokenSource.Token);

            await task;

            // A download that was stopped or replaced while running reports nothing for the current state.
            if (downloadTokenSource != tokenSource)
            {
                return;
            }

            // The task has already completed after the await, so reading Result does not block.
            if (task.Result) //successfully downloaded
            {
                ModSuccessfullyDownloaded(modid);
            }
            else //Failed to download.. Probably timed out
            {
                ModFailedToDownload(modid);
            }
        }
        else
        {
            ModFailedToDownload(modid);
        }
    }
    private void DownloadingModUpdated(string modid, float progress)
    {
        // Progress values seen by listeners: -0.1 while the prompt is open, 0 on refusal or
        // failure, 1 on success, and Steam's fraction in between.
        ModDownloadProgressData data = default(ModDownloadProgressData);
        data.modid = modid;
        data.progress = progress;
        data.bError = bError;
        data.bRefusedDownload = bRefusedModDownload;

        onModProgressUpdated?.Invoke(data);
    }

    private void ModRefusedToDownload(string modid)
    {
        bRefusedModDownload = true;
        DownloadingModUpdated(modid, 0f);
        StopDownloadingMod();
        onModRefusedToDownload?.Invoke(modid);
    }
    private void ModSuccessfullyDownloaded(string modid)
    {
        bError = false;
        DownloadingModUpdated(modid, 1f);
        StopDownloadingMod();
        onModSuccessfullyDownloaded?.Invoke(modid);
    }
    private void ModFailedToDownload(string modid)
    {
        // The error flag is set before the final progress update so listeners see the failure in
        // that same update.
        bError = true;
        DownloadingModUpdated(modid, 0f);
        StopDownloadingMod();
        onModFailedDownload?.Invoke(modid);
    }

    public void StopDownloadingMod()
    {
        // Returns early when no download is active, so the stop event fires at most once per
        // download.
        if (!bDownloadingMod)
        {
            return;
        }

        downloadingModID = null;
        // The busy flag is cleared before onModStoppedDownload fires, so that event always
        // receives null from GetCurrentlyDownloadingModID.
        bDownloadingMod = false;
        if (tokenSource != null)
        {
            // Setting the source to null makes any download still awaiting see a different source
            // and drop its result.
            tokenSource.Cancel();
            tokenSource.Dispose();
            tokenSource = null;
        }

        onModStoppedDownload?.Invoke(GetCurrentlyDownloadingModID());
    }
    private void OnDestroy()
    {
        //Destroy the token if it is still active
        if (tokenSource != null)
        {
            tokenSource.Cancel();
            tokenSource.Dispose();
            tokenSource = null;
        }
    }

    public string GetCurrentlyDownloadingModID()
    {
        // Returns null whenever no download is active, even if an id is still stored.
        if (!bDownloadingMod) return null;

        return downloadingModID;
    }
}
