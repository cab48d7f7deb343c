/*
 * Shows a list of joinable network lobbies and lets the player move through them with explicit
 * button navigation. Show records the screen to return to and the lobby filter, then
 * RefreshLobbies clears the old buttons, turns on the loading indicator and sends a lobby request.
 * The answer arrives on the manager's onLobbiesUpdated event, which this canvas subscribes to only
 * while enabled. OnLobbiesUpdated sorts the lobbies, builds a button for each one that passes the
 * filter, and links the lobby, back and refresh buttons into a wrapping navigation loop. Hide
 * hands control back to the screen this canvas was opened from.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class LobbySelectCanvas : UICanvas
{
    [SerializeField] private VerticalLayoutGroup lobbiesLayout = null;
    [SerializeField] private LobbySelectLobbyButton lobbyButtonPrefab = null;
    [SerializeField] private Button backButton = null;
    [SerializeField] private Button refreshButton = null;
    [SerializeField] private GameObject loadingGameObject = null;

    /// <summary>
    /// Buttons built for the current list. They are destroyed and the list is cleared before every
    /// refresh or update, so the list never holds buttons from an older result.
    /// </summary>
    private List<LobbySelectLobbyButton> lobbyButtons = new List<LobbySelectLobbyButton>();
    /// <summary>
    /// Stored by Show, and sent as its string form with each lobby request.
    /// </summary>
    private WobblyNetworkFilter networkFilter = default;
    /// <summary>
    /// Screen that is shown again when this canvas hides. Cleared after use.
    /// </summary>
    private UIElement cameFromUI = null;

    protected override void Awake()
    {
        base.Awake();

        if (loadingGameObject)
        {
            loadingGameObject.SetActive(false);
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if (HawkNetworkManager.DefaultInstance)
        {
            // Subscribed only if a manager exists at enable time. OnDisable checks InstanceExists
            // before unsubscribing, so a missing manager is skipped in both places.
            HawkNetworkManager.DefaultInstance.onLobbiesUpdated += OnLobbiesUpdated;
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (HawkNetworkManager.InstanceExists)
        {
            HawkNetworkManager.DefaultInstance.onLobbiesUpdated -= OnLobbiesUpdated;
        }
    }

    public void Show(UIElement cameFromUI, WobblyNetworkFilter networkFilter)
    {
        // Both fields are set before calling Show, because Show at once calls RefreshLobbies,
        // which reads networkFilter.
        this.networkFilter = networkFilter;
        this.cameFromUI = cameFromUI;

        Show();
    }

    public override void Show()
    {
        base.Show();
        RefreshLobbies();
    }

    public override void Hide()
    {
        base.Hide();

        if(cameFromUI)
        {
            // The field is nulled after use, so a second Hide does not show the previous screen
            // again.
            cameFromUI.Show();
            cameFromUI = null;
        }
    }

    public void RefreshLobbies()
    {
        // Old buttons are removed at once, so while the request is pending the list shows only the
        // loading indicator. OnLobbiesUpdated hides the indicator again.
        DestroyLobbyButtons();

        if (loadingGameObject)
        {
            loadingGameObject.SetActive(true);
        }

        HawkNetworkManager.DefaultInstance.RequestLobbies(networkFilter.ToString());
    }

    private void CreateLobbyButton(HawkLobby lobby)
    {
        if (!lobbiesLayout || lobby == null || !lobbyButtonPrefab)
        {
            return;
        }

        // A lobby is listed only when its version string equals the hash of the fixed build string
        // below, converted to text, and its parsed player count is above zero. Lobbies with a
        // player count that does not parse are skipped. Full lobbies are still listed, and their
        // button shows "Full".
        var clientLobbyVersion = lobby.GetLobbyVersion();
        var networkVersion = "EARLYACCESS-0.9.6.5-7b67a5e88b".GetHashCode().ToString();

        bool isVersionMatch = clientLobbyVersion == networkVersion;

        int playerCount = 0;
        if (int.TryParse(lobby.GetData("playercount"), out playerCount))
        {
            if (isVersionMatch && playerCount > 0)
            {
                var lobbyButton = Instantiate(lobbyButtonPrefab, lobbiesLayout.transform);
                if (lobbyButton)
                {
                    lobbyButton.SetLobby(lobby);
                    lobbyButton.SetLobbyName(lobby.GetLobbyName());
                    lobbyButton.SetLobbyPlayerCount(lobby.GetData("playercount"), 
                                                    lobby.GetData("playermaxcount"));
                    lobbyButton.SetLobbyLanguage(lobby.GetData("language"));
                    // The button raises this just before joining, so the canvas can reset its
                    // selection.
                    lobbyButton.onPreJoin += OnPreJoin;
                    lobbyButtons.Add(lobbyButton);
                }
            }
        }
    }

    private void OnPreJoin()
    {
        SetFirstSelected();
    }

    private void DestroyLobbyButtons()
    {
        for (int i = 0; i < lobbyButtons.Count; ++i)
        {
            Destroy(lobbyButtons[i].gameObject);
        }

        lobbyButtons.Clear();
        // The selection is set again after the buttons are destroyed, so it is not left on a
        // button that no longer exists.
        SetFirstSelected();
    }

    public void OnBackButtonClicked()
    {
        Hide();
    }

    private void OnLobbiesUpdated(List<HawkLobby> lobbies)
    {
        // A null list returns here without clearing buttons or hiding the loading indicator.
        if (lobbies == null)
        {
            return;
        }

        DestroyLobbyButtons();

        try
        {
            // Lobbies that are valid and not full come first, in ascending order of player count.
            // Full lobbies and lobbies whose counts do not parse go to the end. If Sort throws,
            // the error is logged and the buttons are built from the list in whatever order it is
            // left.
            lobbies.Sort(new System.Comparison<HawkLobby>((HawkLobby lhs, HawkLobby rhs) =>
            {
                int leftPlayerCount;
                bool isLeftInvalid = IsFullOrInvalid(lhs, out leftPlayerCount);

                int rightPlayerCount;
                bool isRightInvalid = IsFullOrInvalid(rhs, out rightPlayerCount);

                if (isLeftInvalid && isRightInvalid)
                {
                    return 1;
                }

                if (isLeftInvalid)
                {
                    return 1;
                }

                if (isRightInvalid)
                {
                    return -1;
                }

                if (leftPlayerCount < rightPlayerCount)
                {
                    return -1;
                }

                return 1;
            }));
        }
        catch(System.Exception e)
        {
            Debug.LogError(e.ToString());
        }

        // CreateLobbyButton filters this list further, so lobbyButtons can be shorter than
        // lobbies.
        for (int i = 0; i < lobbies.Count; ++i)
        {
            CreateLobbyButton(lobbies[i]);
        }

        if (lobbyButtons.Count > 0)
        {
            Button previousButton = null;

            // Setup navigation
            for (int i = 0; i < lobbyButtons.Count; ++i)
            {
                var lobbyButton = lobbyButtons[i];
                if (lobbyButton)
                {
                    var button = lobbyButton.GetButton();
                    if (button)
                    {
                        var navigation = button.navigation;
                        navigation.mode = Navigation.Mode.Explicit;
                        navigation.selectOnUp = previousButton;
                        navigation.selectOnRight = refreshButton;
                        navigation.selectOnLeft = backButton;
                        button.navigation = navigation;
                    }

                    if (previousButton)
                    {
                        var previousNavigation = previousButton.navigation;
                        previousNavigation.mode = Navigation.Mode.Explicit;
                        previousNavigation.selectOnDown = button;
                        previousNavigation.selectOnRight = refreshButton;
                        previousNavigation.selectOnLeft = backButton;
                        previousButton.navigation = previousNavigation;
                    }

                    previousButton = button;
                }
            }

            // Complete rounded off loop.
            var firstLobbyButton = lobbyButtons[0];
            var lastLobbyButton = lobbyButtons[lobbyButtons.Count - 1];
            if (firstLobbyButton && lastLobbyButton)
            {
                var firstButton = firstLobbyButton.GetButton();
                var lastButton = lastLobbyButton.GetButton();
                if (firstButton && lastButton)
                {
                    var firstLobbyButtonNav = firstButton.navigation;
                    var lastLobbyButtonNav = lastButton.navigation;

                    // Closes the loop. With A, B, C, pressing up on A or down on C selects the
                    // back button.
                    firstLobbyButtonNav.selectOnUp = backButton;
                    lastLobbyButtonNav.selectOnDown = backButton;

                    firstButton.navigation = firstLobbyButtonNav;
                    lastButton.navigation = lastLobbyButtonNav;
                }
            }
        }

        if (backButton && refreshButton)
        {
            var backButtonNav = backButton.navigation;
            var refreshButtonNav = refreshButton.navigation;

            backButtonNav.mode = Navigation.Mode.Explicit;
            refreshButtonNav.mode = Navigation.Mode.Explicit;

            // Back and refresh go to each other both left and right. When lobbies exist, both go
            // up to the last lobby and down to the first lobby, which matches the wrap set above.
            backButtonNav.selectOnRight = refreshButton;
            backButtonNav.selectOnLeft = refreshButton;

            refreshButtonNav.selectOnRight = backButton;
            refreshButtonNav.selectOnLeft = backButton;

            if (lobbyButtons.Count > 0)
            {
                refreshButtonNav.selectOnUp = lobbyButtons[lobbyButtons.Count - 1].GetButton();
                backButtonNav.selectOnUp = lobbyButtons[lobbyButtons.Count - 1].GetButton();

                refreshButtonNav.selectOnDown = lobbyButtons[0].GetButton();
                backButtonNav.selectOnDown = lobbyButtons[0].GetButton();
            }

            backButton.navigation = backButtonNav;
            refreshButton.navigation = refreshButtonNav;
        }

        if (loadingGameObject)
        {
            loadingGameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Returns true when either count fails to parse, or when the players have reached the maximum.
    /// "3" of "4" is valid with playerCount 3, "4" of "4" is full, and "x" is invalid. On a parse
    /// failure TryParse sets playerCount to 0.
    /// </summary>
    private bool IsFullOrInvalid(HawkLobby hawkLobby, out int playerCount)
    {
        string data = hawkLobby.GetData("playercount");
        string data2 = hawkLobby.GetData("playermaxcount");

        playerCount = -1;
        int playerMaxCount = -1;

        if(!int.TryParse(data, out playerCount))
        {
            return true;
        }

        if (!int.TryParse(data2, out playerMaxCount))
        {
            return true;
        }

        return playerCount >= playerMaxCount;
    }
}
