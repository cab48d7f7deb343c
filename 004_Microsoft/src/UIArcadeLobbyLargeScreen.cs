/*
 * Drives the lobby's large screen: one slot per arcade lobby player controller, the active mode's
 * title, description, map name and icon, the countdown text, and one-shot sounds. While enabled it
 * listens for player controller assignment, mod download events and active mode updates. On enable
 * it first replays the current state (existing controllers, a download already running, the
 * current mode) so nothing is missed. OnDisable reverses this and passes every controller through
 * the unassign handler, which destroys its slot and removes its handlers. The icon comes from an
 * Addressables asset or a URL download, and ReleaseIconImages clears the previous one before each
 * new load and on destroy.
 */
using FMODUnity;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.Networking;
using UnityEngine.UI;

public class UIArcadeLobbyLargeScreen : UICanvas
{
    [SerializeField]
    private UIArcadeLobbyLargeScreenPlayerSlot playerSlotPrefab;
    [SerializeField]
    private RectTransform content;
    [SerializeField]
    private TextMeshProUGUI titleText;
    [SerializeField]
    private TextMeshProUGUI descriptionText;
    [SerializeField]
    private RawImage iconImage;
    [SerializeField]
    private TextMeshProUGUI countdownText;
    [SerializeField]
    private Texture downloadImageFailedTexture;
    [SerializeField]
    private Texture imageLoadingTexture;

    [SerializeField]
    private GameObject defaultScreenGameObject;
    [SerializeField]
    private GameObject downloadingModScreenGameObject;

    [SerializeField]
    private LocalizedString noDescriptionText;

    [SerializeField]
    private TextMeshProUGUI mapNameText;

    [SerializeField]
    [EventRef]
    private string countdownBeepSound = "event:/Objects/Arcade/Objects_Arcade_Lobby_PlayModeArea_CountdownBeep";

    [SerializeField]
    [EventRef]
    private string countdownEndSound = "event:/Objects/Arcade/Objects_Arcade_Lobby_PlayModeArea_CountdownEnd";
    [SerializeField]
    [EventRef]
    private string downloadingOneShot = "event:/Objects/Arcade/Objects_2D_Arcade_Lobby_PlayModeArea_Downloading";
    [SerializeField]
    [EventRef]
    private string downloadedOneShot = "event:/Objects/Arcade/Objects_2D_Arcade_Lobby_PlayModeArea_Downloaded";
    [SerializeField]
    [EventRef]
    private string officalModeSelectedOneShot = "event:/Objects/Arcade/Objects_2D_Arcade_Lobby_GameModeSelected";

    /// <summary>
    /// Maps each arcade controller to its on-screen slot. An entry is added on assignment and
    /// removed, with its slot destroyed, on unassignment.
    /// </summary>
    private Dictionary<ArcadeLobbyPlayerController, UIArcadeLobbyLargeScreenPlayerSlot> playerSlotDic = new Dictionary<ArcadeLobbyPlayerController, UIArcadeLobbyLargeScreenPlayerSlot>();

    /// <summary>
    /// Texture created by a URL download. This component owns it and destroys it on release.
    /// </summary>
    private Texture loadedTexture;
    /// <summary>
    /// Addressables asset currently wanted for the icon. The load callback compares against it to
    /// detect a newer SetIcon call.
    /// </summary>
    private AssetReference loadedTextureAsset;
    /// <summary>
    /// Running URL download, stopped on release so an old download cannot overwrite a newer icon.
    /// </summary>
    private Coroutine loadedUrlTextureCoroutine;

    /// <summary>
    /// Lobby info instance cached on enable; the download handlers and OnActiveModeInfoUpdated read
    /// it.
    /// </summary>
    private ArcadeLobbyInfoInstance infoInstance;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if (GameInstance.Instance)
        {
            // Existing controllers go through the assignment handler first so they get slots; the
            // events then cover controllers that arrive later.
            GameInstance.Instance.IteratePlayerControllers(OnAssignedPlayerController);
        }

        GameInstance.onAssignedPlayerController += OnAssignedPlayerController;
        GameInstance.onUnassignedPlayerController += OnUnassignedPlayerController;

        if (ModDownloader.Instance)
        {
            string modId = ModDownloader.Instance.GetCurrentlyDownloadingModID();

            // A download already running when the screen enables is handled as if it had just
            // started: the screen refreshes and the downloading sound plays.
            if (modId != null)
            {
                OnModStartedDownload(modId);
            }

            ModDownloader.Instance.onModStartedDownload += OnModStartedDownload;
            ModDownloader.Instance.onModStoppedDownload += OnModStoppedDownload;
            ModDownloader.Instance.onModSuccessfullyDownloaded += OnModSuccessfullyDownloaded;
        }

        ArcadeInstance arcadeInstance = ArcadeInstance.Instance;

        if (arcadeInstance)
        {
            infoInstance = arcadeInstance.GetLobbyInstance();

            if (infoInstance)
            {
                infoInstance.onActiveModeInfoUpdated += OnActiveModeInfoUpdated;

                OnActiveModeInfoUpdated(infoInstance.GetActiveModeInfo());
            }
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (GameInstance.InstanceExists)
        {
            // Passing every controller through the unassign handler destroys all slots and removes
            // the per-controller handlers, so the next OnEnable rebuilds the slots from scratch.
            GameInstance.GetRawInstance().IteratePlayerControllers(OnUnassignedPlayerController);
        }

        GameInstance.onAssignedPlayerController -= OnAssignedPlayerController;
        GameInstance.onUnassignedPlayerController -= OnUnassignedPlayerController;

        if (ModDownloader.InstanceExists)
        {
            ModDownloader.Instance.onModStartedDownload -= OnModStartedDownload;
            ModDownloader.Instance.onModStoppedDownload -= OnModStoppedDownload;
            ModDownloader.Instance.onModSuccessfullyDownloaded -= OnModSuccessfullyDownloaded;
        }

        ArcadeInstance arcadeInstance = ArcadeInstance.GetRawInstance();

        if (arcadeInstance)
        {
            ArcadeLobbyInfoInstance _infoInstance = arcadeInstance.GetLobbyInstance();

            if (_infoInstance)
            {
                _infoInstance.onActiveModeInfoUpdated -= OnActiveModeInfoUpdated;
            }
        }
    }

    private void OnModSuccessfullyDownloaded(string modid)
    {
        
    }

    /// <summary>
    /// Re-renders the mode info because the download state changes which screen shows. The sound is
    /// skipped while the loading screen is up.
    /// </summary>
    private void OnModStartedDownload(string modid)
    {
        if (infoInstance)
        {
            OnActiveModeInfoUpdated(infoInstance.GetActiveModeInfo());
        }

        if (!UILoadingCanvas.Instance.IsShowingLoading())
        {
            if (!string.IsNullOrEmpty(downloadingOneShot))
            {
                RuntimeManager.PlayOneShot(downloadingOneShot, transform.position);
            }
        }
    }

    private void OnModStoppedDownload(string modid)
    {
        if (infoInstance)
        {
            OnActiveModeInfoUpdated(infoInstance.GetActiveModeInfo());
        }
    }

    /// <summary>
    /// Picks which screen shows. With no mode info, the downloading screen shows if the lobby uses
    /// mods and the default screen shows otherwise; with mode info, both are hidden and the mode
    /// details are filled in. For example, modeInfo null with IsLobbyUsingMods true activates only
    /// downloadingModScreenGameObject.
    /// </summary>
    private void OnActiveModeInfoUpdated(ArcadeActiveModeInfo modeInfo)
    {
        bool bIsDownloadingOrUsingMods = false;

        if (infoInstance)
        {
            bIsDownloadingOrUsingMods = infoInstance.IsLobbyUsingMods();
        }

        if (defaultScreenGameObject)
        {
            defaultScreenGameObject.SetActive(modeInfo == null && !bIsDownloadingOrUsingMods);
        }

        if (downloadingModScreenGameObject)
        {
            downloadingModScreenGameObject.SetActive(modeInfo == null && bIsDownloadingOrUsingMods);
        }

        // Nothing below applies without a mode, so the title, map name and icon keep their
        // previous values and no sound plays.
        if (modeInfo == null)
        {
            return;
        }

        SetTitle(modeInfo.title);
        SetDescription(modeInfo.description);

        if (mapNameText)
        {
            // Without scene data, the mode title doubles as the map name.
            if (modeInfo.sceneData == null)
            {
                mapNameText.text = modeInfo.title;
            }
            else
            {
                mapNameText.text = modeInfo.sceneData.GetMapDisplayName();
            }
        }

        // Sound choice: a lobby using mods plays the downloaded sound. Otherwise the official mode
        // sound plays, unless the arcade mode is Game. Neither plays while the loading screen
        // shows.
        if (bIsDownloadingOrUsingMods)
        {
            if (!UILoadingCanvas.Instance.IsShowingLoading())
            {
                if (!string.IsNullOrEmpty(downloadedOneShot))
                {
                    RuntimeManager.PlayOneShot(downloadedOneShot, transform.position);
                }
            }
        }
        else if (!UILoadingCanvas.Instance.IsShowingLoading() && infoInstance.GetArcadeMode() != ArcadeMode.Game)
        {
            if (!string.IsNullOrEmpty(officalModeSelectedOneShot))
            {
                RuntimeManager.PlayOneShot(officalModeSelectedOneShot, transform.position);
            }
        }

        // textureObject may hold a URL string or an Addressables reference. Any other value, null
        // included, shows the failure texture.
        if (modeInfo.textureObject is string)
        {
            string textureUrl = modeInfo.textureObject as string;
            SetIcon(textureUrl);
        }
        else if (modeInfo.textureObject is AssetReference)
        {
            AssetReference assetReference = modeInfo.textureObject as AssetReference;
            SetIcon(assetReference);
        }
        else
        {
            if (iconImage)
            {
                iconImage.texture = downloadImageFailedTexture;
            }
        }
    }

    /// <summary>
    /// Releases the icon so no Addressables handle or downloaded texture is left behind when the
    /// screen is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        ReleaseIconImages();
    }

    private void OnAssignedPlayerController(PlayerController playerController)
    {
        ArcadeLobbyPlayerController arcadeController = playerController as ArcadeLobbyPlayerController;

        if (arcadeController)
        {
            if (playerSlotPrefab)
            {
                // The slot is parented under content without keeping its world position, so the
                // layout places it.
                UIArcadeLobbyLargeScreenPlayerSlot playerSlot = Instantiate(playerSlotPrefab, content, false);

                if (playerSlot)
                {
                    playerSlot.UpdateArcadeLobbyPlayer(arcadeController, arcadeController.GetArcadeLobbyPlayer());

                    playerSlotDic.Add(arcadeController, playerSlot);
                }
            }

            // Pushes the current player state and name into the slot right away, then subscribes
            // so later changes arrive through the same handlers.
            OnArcadePlayerUpdated(arcadeController, arcadeController.GetArcadeLobbyPlayer());

            arcadeController.onArcadePlayerUpdated += OnArcadePlayerUpdated;
            OnPlayerNameUpdated(arcadeController, arcadeController.GetPlayerName());

            arcadeController.onPlayerNameUpdated += OnPlayerNameUpdated;
        }
    }


    private void OnUnassignedPlayerController(PlayerController playerController)
    {
        ArcadeLobbyPlayerController arcadeController = playerController as ArcadeLobbyPlayerController;

        if (arcadeController)
        {
            arcadeController.onArcadePlayerUpdated -= OnArcadePlayerUpdated;
            arcadeController.onPlayerNameUpdated -= OnPlayerNameUpdated;

            UIArcadeLobbyLargeScreenPlayerSlot playerSlot;

            if (playerSlotDic.TryGetValue(arcadeController, out playerSlot))
            {
                // Both the slot object and the dictionary entry are removed, so later updates for
                // this controller find nothing.
                Destroy(playerSlot.gameObject);
                playerSlotDic.Remove(arcadeController);
            }
        }
    }

    private void OnPlayerNameUpdated(PlayerController playerController, string name)
    {
        ArcadeLobbyPlayerController arcadeController = playerController as ArcadeLobbyPlayerController;
        UIArcadeLobbyLargeScreenPlayerSlot playerSlot;

        if (arcadeController)
        {
            if (playerSlotDic.TryGetValue(arcadeController, out playerSlot))
            {
                // Unity's null check catches a slot whose object was destroyed while its entry is
                // still in the dictionary.
                if (playerSlot)
                {
                    playerSlot.SetPlayerName(name);
                }
            }
        }
    }

    private void OnArcadePlayerUpdated(ArcadeLobbyPlayerController controller, ArcadeLobbyPlayer arcadePlayer)
    {
        UIArcadeLobbyLargeScreenPlayerSlot playerSlot;

        if (playerSlotDic.TryGetValue(controller, out playerSlot))
        {
            playerSlot.UpdateArcadeLobbyPlayer(controller, arcadePlayer);
        }
    }

    public void SetCountdownVisible(bool bVisible)
    {
        if (countdownText)
        {
            countdownText.gameObject.SetActive(bVisible);
        }
    }

    public void SetCountdownText(string text)
    {
        if (countdownText)
        {
            countdownText.text = text;
        }
    }

    public void SetTitle(string title)
    {
        if (titleText)
        {
            titleText.text = title;
        }
    }

    /// <summary>
    /// A null or empty description falls back to the localized no-description text.
    /// </summary>
    public void SetDescription(string description)
    {
        if (string.IsNullOrEmpty(description))
        {
            description = noDescriptionText.GetLocalizedString();
        }

        if (descriptionText)
        {
            descriptionText.text = description;
        }
    }

    /// <summary>
    /// The icon shows the loading texture until the asynchronous load finishes.
    /// </summary>
    public void SetIcon(AssetReference textureAsset)
    {
        ReleaseIconImages();
        loadedTextureAsset = textureAsset;

        if (iconImage)
        {
            iconImage.texture = imageLoadingTexture;
        }

        // The callback keeps the texture only if it loaded and this asset is still
        // loadedTextureAsset. Otherwise, for example when a later SetIcon has replaced
        // loadedTextureAsset, it releases the asset it loaded.
        AddressablesManager.LoadAssetAsync_Fix(textureAsset, (x) =>
        {
            Texture texture = x as Texture;

            if (texture && loadedTextureAsset == textureAsset)
            {
                if (iconImage)
                {
                    iconImage.texture = texture;
                }
            }
            else
            {
                AddressablesManager.ReleaseAssetAsync_Fix(textureAsset);
            }
        });
    }

    /// <summary>
    /// URL icons load through a coroutine; its handle is kept so ReleaseIconImages can stop it.
    /// </summary>
    public void SetIcon(string textureUrl)
    {
        ReleaseIconImages();

        if (iconImage)
        {
            iconImage.texture = imageLoadingTexture;
        }

        loadedUrlTextureCoroutine = StartCoroutine(DownloadTexture(textureUrl));
    }

    /// <summary>
    /// Clears the previous icon source in order: stop a pending download, release the Addressables
    /// asset if its key is valid, then destroy a downloaded texture. Both SetIcon overloads call
    /// this first.
    /// </summary>
    private void ReleaseIconImages()
    {
        if (loadedUrlTextureCoroutine != null)
        {
            StopCoroutine(loadedUrlTextureCoroutine);
            loadedUrlTextureCoroutine = null;
        }

        if (loadedTextureAsset != null)
        {
            if (loadedTextureAsset.RuntimeKeyIsValid())
            {
                AddressablesManager.ReleaseAssetAsync_Fix(loadedTextureAsset);
            }
        }

        loadedTextureAsset = null;

        if (loadedTexture)
        {
            Destroy(loadedTexture);
            loadedTexture = null;
        }
    }

    IEnumerator DownloadTexture(string url)
    {
        UnityWebRequest www = UnityWebRequestTexture.GetTexture(url);
        yield return www.SendWebRequest();

        // A result other than Success, or a success with no texture, leaves texture null and shows
        // the failure texture.
        Texture texture = null;

        if (www.result == UnityWebRequest.Result.Success)
        {
            texture = ((DownloadHandlerTexture)www.downloadHandler).texture;
        }

        if (texture)
        {
            // Stored so that ReleaseIconImages destroys it, since this download created the
            // texture.
            loadedTexture = texture;

            if (iconImage)
            {
                iconImage.texture = texture;
            }
        }
        else
        {
            if (iconImage)
            {
                iconImage.texture = downloadImageFailedTexture;
            }
        }
    }

    /// <summary>
    /// Countdown sounds are muted while the loading screen shows, as is every one-shot sound on
    /// this screen.
    /// </summary>
    public void PlayCountdownBeep()
    {
        if (!UILoadingCanvas.Instance.IsShowingLoading())
        {
            if (!string.IsNullOrEmpty(countdownBeepSound))
            {
                RuntimeManager.PlayOneShot(countdownBeepSound, transform.position);
            }
        }
    }

    public void PlayCountdownEnd()
    {
        if (!UILoadingCanvas.Instance.IsShowingLoading())
        {
            if (!string.IsNullOrEmpty(countdownEndSound))
            {
                RuntimeManager.PlayOneShot(countdownEndSound, transform.position);
            }
        }
    }
}
