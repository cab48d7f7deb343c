/*
 * Holds one lobby entry in the lobby list: its name, language code and player count, and joining
 * that lobby when clicked. The canvas calls SetLobby and the three display setters after creating
 * the button. SetLobbyPlayerCount also decides whether the lobby counts as full. A click on a
 * lobby that is not full raises onPreJoin and then joins the lobby. A click on a full lobby shows
 * a localized "server full" prompt instead.
 */
using System;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

using TMPro;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(Button))]
public class LobbySelectLobbyButton : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI lobbyNameText = null;
    [SerializeField] private TextMeshProUGUI lobbyNameLanguage = null;
    [SerializeField] private TextMeshProUGUI lobbyPlayerCountText = null;

    private Button button = null;
    private HawkLobby hawkLobby = null;
    /// <summary>
    /// Set only by SetLobbyPlayerCount, and only when the count text is assigned. Otherwise it
    /// stays false and clicks always try to join.
    /// </summary>
    private bool bIsFull = false;

    public Action<LobbySelectLobbyButton> onButtonPressed = null;
    public Action onPreJoin = null;

    void Awake()
    {
        // RequireComponent ensures a Button is on this object, so the click listener is normally
        // attached.
        button = GetComponent<Button>();
        if (button)
        {
            button.onClick.AddListener(OnButtonClicked);
        }
    }

    private void OnButtonClicked()
    {
        if (!bIsFull)
        {
            Join();
            return;
        }

        // The prompt is shown only if error data is available. If it is not, a click on a full
        // lobby does nothing.
        var wobblyNetworkErrorData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
        if (wobblyNetworkErrorData)
        {
            UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(wobblyNetworkErrorData.serverIsFullError.title.GetLocalizedString(),
                wobblyNetworkErrorData.serverIsFullError.description.GetLocalizedString(),
                new PromptButtonAction(wobblyNetworkErrorData.ui_ok.GetLocalizedString(), null));
        }
    }

    public void Join()
    {
        if (hawkLobby != null)
        {
            // Raised before Join so listeners can react before the join starts. Without a lobby,
            // nothing is raised.
            onPreJoin?.Invoke();
            hawkLobby.Join();
        }
    }

    public void SetLobby(HawkLobby hawkLobby)
    {
        this.hawkLobby = hawkLobby;
    }

    public void SetLobbyName(string lobbyName)
    {
        if (lobbyNameText)
        {
            if (lobbyName == null || lobbyName.Length == 0)
            {
                lobbyName = "Unknown";
            }

            lobbyNameText.text = lobbyName;
        }
    }

    public void SetLobbyLanguage(string lobbyLanguage)
    {
        int selectedIndex;
        // The data is an index into the available locales. Locale code "en" at that index is shown
        // as "EN". If the text does not parse or is out of range, the label keeps its previous
        // text.
        if (int.TryParse(lobbyLanguage, out selectedIndex))
        {
            var availableLocales = LocalizationSettings.AvailableLocales.Locales;
            if (availableLocales.Count > 0 && availableLocales.Count > selectedIndex)
            {
                var currentLocale = availableLocales[selectedIndex];
                if(currentLocale != null)
                {
                    string language = currentLocale.Identifier.Code;
                    language = language.ToUpperInvariant();

                    if (lobbyNameLanguage)
                    {
                        lobbyNameLanguage.text = language;
                    }
                }
            }
        }
    }

    public void SetLobbyPlayerCount(string lobbyPlayerCount, string lobbyMaxPlayerCount)
    {
        if (lobbyPlayerCountText)
        {
            int pCnt = 0;
            int pMaxCnt = 0;

            // Failed parses leave the value at 0. Both "6" and "8" give "6 / 8". "8" and "8" give
            // "Full". Two unreadable values give 0 >= 0, which also counts as full.
            int.TryParse(lobbyPlayerCount, out pCnt);
            int.TryParse(lobbyMaxPlayerCount, out pMaxCnt);

            if (pCnt >= pMaxCnt)
            {
                bIsFull = true;
                lobbyPlayerCountText.text = "Full";
                return;
            }

            bIsFull = false;
            lobbyPlayerCountText.text = pCnt.ToString() + " / " + pMaxCnt.ToString();
        }
    }

    public Button GetButton()
    {
        return button;
    }
}
