/*
 * Runs the main menu. On load it removes objects meant to be removed in release builds, wires a
 * developer field for entering an address, and frees the cursor. It shows the early-access prompt
 * once per run and hides its content while a sign-in prompt is up. Each frame it restores the
 * first selection when nothing active is selected. Buttons lead to play, arcade, options, local
 * join, merch and quit.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIMainMenu : UIMainMenuElement
{
    /// <summary>
    /// Static, so the early-access prompt appears once per process even when the menu is created
    /// again.
    /// </summary>
    private static bool bEarlyAccessShown = false;

    [SerializeField] private GameObject content = null;
    [SerializeField] private GameObject[] destroyOnRelease = new GameObject[0];
    [SerializeField] private GameObject quitButton = null;
    [SerializeField] private GameObject merchButton = null;
    [SerializeField] private InputField ipInputDev = null;
    [SerializeField] private GameObject madeInUnity = null;

    protected override void Awake()
    {
        base.Awake();
        HandleBuilds();

        if (madeInUnity)
        {
            madeInUnity.SetActive(false);
        }

        if (ipInputDev)
        {
            ipInputDev.onValueChanged.AddListener(OnIpChanged);
        }

        // The cursor is confined to the window and made visible so the menu can be used with a
        // mouse.
        Cursor.lockState = CursorLockMode.Confined;
        Cursor.visible = true;
    }

    protected override void Start()
    {
        base.Start();

        if (!bEarlyAccessShown)
        {
            bEarlyAccessShown = true;
            UnitySingleton<UIPromptsCanvas>.Instance.ShowEarlyAccessPrompt(this);
        }
    }

    protected void OnDestroy()
    {
        if (UnitySingleton<UIPromptsCanvas>.InstanceExists)
        {
            UnitySingleton<UIPromptsCanvas>.Instance.HideEarlyAccessPrompt(false);
        }
    }

    private void HandleBuilds()
    {
        foreach (var display in destroyOnRelease)
        {
            Destroy(display);
        }
    }

    void Update()
    {
        var selected = GetSelected();
        // When the selection is empty or has been deactivated, it goes back to the first-selected
        // element, provided that element is active.
        if (selected == null || !selected.activeInHierarchy)
        {
            if (GetFirstSelected() && GetFirstSelected().gameObject.activeInHierarchy)
            {
                SetFirstSelected();
            }
        }
    }

    private void LateUpdate()
    {
        if (content)
        {
            // Checked every frame, after Update, so the content hides while the sign-in prompt
            // shows and returns when the prompt closes.
            content.SetActive(!UnitySingleton<UIPromptsCanvas>.Instance.IsShowingSignInPrompt());
        }
    }

    public override void Show()
    {
        // The menu is activated and onShow raised only when it was hidden, but the arcade reset
        // and the camera move below happen on every call.
        if (!IsShowing())
        {
            gameObject.SetActive(true);
            onShow?.Invoke();
        }

        // Each time the menu is shown, the arcade mode is reset to None, even if the menu was
        // already showing.
        UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance().ServerSetArcadeMode(ArcadeMode.None, null, -1, -1);

        GetMainMenuCamera()?.GoToMain();
    }

    public void OnPlayButtonClicked()
    {
        var mainMenuCamera = FindObjectOfType<MainMenuCamera>();
        if (mainMenuCamera)
        {
            mainMenuCamera.GoToPlay();
        }
    }

    public void OnArcadeButtonClicked()
    {
        var mainMenuCamera = FindObjectOfType<MainMenuCamera>();
        if (mainMenuCamera)
        {
            mainMenuCamera.GoToArcade();
        }
    }

    public void OnOptionsButtonClicked()
    {
        UnitySingleton<UIOptionsCanvas>.Instance?.Show(this);
    }

    /// <summary>
    /// As a join from a friend's invite: a world and player are picked (or the tutorial hosted)
    /// before joining.
    /// </summary>
    public void OnLocalJoinButtonClicked()
    {
        UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem_HostOwnIfTutorial(() =>
        {
            WobblyNetworkManager.Instance?.JoinServer();
        });
    }

    public void OnIpChanged(string ipAddress)
    {
        int index = ipAddress.IndexOf(":");
        if (index == -1)
        {
            WobblyNetworkManager.Instance?.SetIpAddress(ipAddress);
            WobblyNetworkManager.Instance?.SetPort(0);
            return;
        }

        string addr = ipAddress.Substring(0, index);
        string portstr = ipAddress.Substring(index + 1);

        WobblyNetworkManager.Instance?.SetIpAddress(addr);

        ushort port;
        if (ushort.TryParse(portstr, out port))
        {
            WobblyNetworkManager.Instance?.SetPort(port);
        }
    }

    public void OnQuitButtonClicked()
    {
        Application.Quit();
    }

    public void OnMerchButtonClicked()
    {
        // Opens a fixed store page in the Steam web overlay.
        Steamworks.SteamFriends.OpenWebOverlay("https://store.example/", false);
    }
}
