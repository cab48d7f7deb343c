/*
 * Per-player menu for an arcade machine's official mode, showing the mode's title, description and
 * chosen map, with the map preview loaded asynchronously through addressables. Show receives the
 * machine and mode, preselects the lobby's map when it belongs to this mode, and reveals
 * server-only controls. The map-select and settings panels hide the main panel while open.
 * Accepting on the server commits map, mode and settings and requests the player's exit. A looping
 * sound plays while the canvas is enabled.
 */
using HawkNetworking;
using TMPro;
using UMod;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;

public class UIPlayerBasedOfficalModeArcadeMachineCanvas : UIPlayerBasedCanvas
{
    /// <summary>
    /// An empty string turns the loop off.
    /// </summary>
    [SerializeField]
    [FMODUnity.EventRef]
    private string loopSound = "event:/Objects/Arcade/Objects_2D_Arcade_Lobby_ArcadeModeMachine";

    [SerializeField]
    private TextMeshProUGUI titleText;

    [SerializeField]
    private TextMeshProUGUI descriptionText;

    [SerializeField]
    private TextMeshProUGUI mapNameText;

    [SerializeField]
    private RawImage previewImage;

    [SerializeField]
    private Button backButton;

    [SerializeField]
    private Button changeMapButton;

    [SerializeField]
    private Button settingButton;

    [SerializeField]
    private Button acceptButton;

    [SerializeField]
    private UIPlayerBasedElement mainMenu;

    [SerializeField]
    private UIPlayerBasedOfficalModeArcadeMachineMapSelect mapSelect;

    [SerializeField]
    private UIPlayerBasedOfficalModeArcadeMachineSettings settings;

    /// <summary>
    /// The reference whose load is currently held; it is released before a new preview loads and
    /// when the canvas is destroyed.
    /// </summary>
    private AssetReference loadedImageReference;

    private OfficalModeArcadeMachine arcadeMachine;
    private ArcadeOfficalModeData modeData;

    private ArcadeOfficalModeSceneData currentMap;

    private FMOD.Studio.EventInstance loopInstance;

    protected override void Awake()
    {
        base.Awake();

        if (backButton)
        {
            backButton.onClick.AddListener(OnBackButtonClicked);
        }

        if (changeMapButton)
        {
            changeMapButton.onClick.AddListener(OnChangeMapButtonClicked);
        }

        if (acceptButton)
        {
            acceptButton.onClick.AddListener(OnAcceptButtonClicked);
        }

        if (settingButton)
        {
            settingButton.onClick.AddListener(OnSettingsClicked);
        }

        if (mapSelect)
        {
            mapSelect.onHide += OnMapSelectHide;
            mapSelect.onShow += OnMapSelectShow;
            // Both panels start hidden, after their handlers are attached.
            mapSelect.Hide();
        }

        if (settings)
        {
            settings.onHide += OnSettingsHide;
            settings.onShow += OnSettingsShow;
            settings.Hide();
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Creating only when no valid instance exists avoids stacking loops across repeated
        // enables.
        if (!loopInstance.isValid() && !string.IsNullOrEmpty(loopSound))
        {
            loopInstance = FMODUnity.RuntimeManager.CreateInstance(loopSound);
            loopInstance.start();
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (loopInstance.isValid())
        {
            // The loop plays out past its sustain point, release lets FMOD destroy it once it
            // stops, and clearing the handle makes the next enable create a new one.
            loopInstance.triggerCue();
            loopInstance.release();
            loopInstance.clearHandle();
        }
    }

    private void OnSettingsShow()
    {
        if (mainMenu)
        {
            mainMenu.Hide();
        }
    }

    private void OnSettingsHide()
    {
        if (mainMenu)
        {
            mainMenu.Show();
        }
    }

    private void OnMapSelectShow()
    {
        if (mainMenu)
        {
            mainMenu.Hide();
        }
    }

    private void OnMapSelectHide()
    {
        if (mainMenu)
        {
            mainMenu.Show();
        }
    }

    private void OnSettingsClicked()
    {
        if (settings)
        {
            settings.Show(modeData, currentMap);
        }
    }

    private void OnAcceptButtonClicked()
    {
        // Clients never see this button, and ServerAccept does nothing there.
        ServerAccept(currentMap);
    }

    private void OnChangeMapButtonClicked()
    {
        if (mapSelect && modeData)
        {
            mapSelect.Show(this, modeData.GetSceneDatas());
        }
    }

    private void ServerAccept(ArcadeOfficalModeSceneData sceneData)
    {
        // Acts only on the server with a bound machine: it commits the map, requests this player's
        // exit, applies mode and settings for everyone, and closes the menu.
        if (HawkNetworkManager.DefaultInstance.IsServer() && arcadeMachine)
        {
            arcadeMachine.ServerAccept(sceneData);
            arcadeMachine.RequestExit(playerController);
            ArcadeGamemodeSettingsManager.Instance.SetMode(modeData);
            if (settings)
            {
                settings.ApplySettingsGlobal();
            }
            Hide();
        }
    }

    private void OnBackButtonClicked()
    {
        // Without a bound machine the click does nothing and the menu stays open.
        if (arcadeMachine)
        {
            arcadeMachine.RequestExit(playerController);
            Hide();
        }
    }

    public void Show(OfficalModeArcadeMachine arcadeMachine, ArcadeOfficalModeData modeData)
    {
        this.arcadeMachine = arcadeMachine;
        this.modeData = modeData;

        if (changeMapButton)
        {
            // Change map appears only when the mode has more than one map; accept and settings
            // appear only on the server.
            changeMapButton.gameObject.SetActive(modeData.GetSceneDatas().Length > 1);
        }

        if (acceptButton)
        {
            acceptButton.gameObject.SetActive(HawkNetworkManager.DefaultInstance.IsServer());
        }

        if (settingButton)
        {
            settingButton.gameObject.SetActive(HawkNetworkManager.DefaultInstance.IsServer());
        }

        if (modeData)
        {
            if (titleText)
            {
                titleText.text = modeData.GetTitle();
            }

            if (descriptionText)
            {
                descriptionText.text = modeData.GetDescription();
            }

            ArcadeOfficalModeSceneData[] sceneDatas = modeData.GetSceneDatas();
            ArcadeOfficalModeSceneData foundSceneData = null;
            // The lobby's mode and map indexes name a map, used only if it is in this mode's own
            // list; a map from another mode falls back to sceneDatas[0].
            AllArcadeOfficalModesData officalModesData = PersistentContentManager.Instance.GetAllArcadeOfficalModesData();
            if (officalModesData != null)
            {
                ArcadeLobbyInfoData lobbyInfoData = ArcadeInstance.Instance.GetLobbyInstance().GetLobbyInfoData();
                if (lobbyInfoData != null)
                {
                    ArcadeOfficalModeData arcadeOfficalModeData = officalModesData.GetArcadeModeAtIndex(lobbyInfoData.officalArcadeModeIndex);
                    if (arcadeOfficalModeData)
                    {
                        ArcadeOfficalModeSceneData newFoundSceneData = arcadeOfficalModeData.GetMap(lobbyInfoData.mapIndex);
                        if (System.Array.IndexOf(sceneDatas, newFoundSceneData) != -1)
                        {
                            foundSceneData = newFoundSceneData;
                        }
                    }
                }
            }

            // With no maps, currentMap keeps its earlier value.
            if (sceneDatas.Length > 0)
            {
                if (foundSceneData == null)
                {
                    SetSelectedMap(sceneDatas[0]);
                }
                else
                {
                    SetSelectedMap(foundSceneData);
                }
            }
        }

        Show();
    }

    public void SetSelectedMap(ArcadeOfficalModeSceneData sceneData)
    {
        currentMap = sceneData;

        if (mapNameText)
        {
            mapNameText.text = currentMap.GetMapDisplayName();
        }

        if (previewImage)
        {
            AssetReference texRef = sceneData.GetPreviewTextureReference();
            // An invalid or missing reference leaves the previous preview loaded and shown.
            if (texRef is not null && texRef.RuntimeKeyIsValid())
            {
                // Released before the field is overwritten, since afterward the old load could no
                // longer be reached.
                ReleaseLoadedImage();
                loadedImageReference = texRef;
                AddressablesManager.LoadAssetAsync_Fix(
                    loadedImageReference,
                    x =>
                    {
                        Texture texture = x as Texture;
                        // The load completes asynchronously, and the canvas may be destroyed by
                        // then; in that case, or if the asset is not a Texture, the load is
                        // released right away unless it was already released.
                        if (texture && this && gameObject)
                        {
                            if (previewImage)
                            {
                                previewImage.texture = texture;
                            }
                        }
                        else if (ReferenceEquals(loadedImageReference, texRef))
                        {
                            // Matching by reference keeps a callback from an earlier selection
                            // from releasing the newer load.
                            ReleaseLoadedImage();
                        }
                    });
            }
        }
    }

    public override void Show()
    {
        base.Show();

        // While open, gameplay input is off and the cursor shown; Hide reverses both.
        SetGameplayInputEnabled(false);
        SetCursorVisible(true);
    }
    public override void Hide()
    {
        base.Hide();

        SetGameplayInputEnabled(true);
        SetCursorVisible(false);
    }

    private void ReleaseLoadedImage()
    {
        // A null or invalid reference does nothing; the field is cleared only after a release.
        if (loadedImageReference is not null && loadedImageReference.RuntimeKeyIsValid())
        {
            AddressablesManager.ReleaseAssetAsync_Fix(loadedImageReference);
            loadedImageReference = null;
        }
    }

    private void OnDestroy()
    {
        ReleaseLoadedImage();
    }
}
