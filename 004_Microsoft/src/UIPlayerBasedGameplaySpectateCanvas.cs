/*
 * Runs the spectator overlay for one player. Each frame it polls that player's Rewired actions for
 * next and previous spectate, asks the player's spectate component to switch target, and presses
 * the matching on-screen button. Prompt texts are localized on Show. The action glyph sprites are
 * refreshed on Show and whenever the last active controller changes, so they match the device in
 * use. SetSpectating records the target and shows its name.
 */
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

public class UIPlayerBasedGameplaySpectateCanvas : UIPlayerBasedCanvas
{
    /// <summary>
    /// These Rewired action names are used both to poll input and to look up glyphs, so they must
    /// match the actions defined in Rewired.
    /// </summary>
    public const string NextSpectatorAction = "SpectateNext";
    public const string PreviousSpectatorAction = "SpectatePrevious";

    [SerializeField]
    private LocalizedString previousSpectatorString;

    [SerializeField]
    private LocalizedString nextSpectatorString;

    [SerializeField]
    private TextMeshProUGUI previousSpectatorText;

    [SerializeField]
    private TextMeshProUGUI nextSpectatorText;

    [SerializeField]
    private TextMeshProUGUI playerNameText;

    [SerializeField]
    private Image previousGlythImage;

    [SerializeField]
    private Image nextGlythImage;

    [SerializeField]
    private Button previousGlythButton;

    [SerializeField]
    private Button nextGlythButton;

    private PlayerController spectating;

    public override void Show()
    {
        base.Show();

        UpdateGlyths();

        if (previousSpectatorText)
        {
            previousSpectatorText.text = previousSpectatorString.GetLocalizedString();
        }

        if (nextSpectatorText)
        {
            nextSpectatorText.text = nextSpectatorString.GetLocalizedString();
        }
    }

    public override void Hide()
    {
        base.Hide();
    }

    private void Update()
    {
        // Before a Rewired player is assigned there is nothing to poll. GetButtonDown is true only
        // on the frame the button goes down, so holding it switches target once.
        Rewired.Player player = GetRewiredPlayer();
        if (player != null)
        {
            if (player.GetButtonDown(NextSpectatorAction))
            {
                NextSpectator();
            }

            if (player.GetButtonDown(PreviousSpectatorAction))
            {
                PreviousSpectator();
            }
        }
    }

    private void NextSpectator()
    {
        // The target switch goes through the player's spectate component; the button press below
        // happens even if that component is missing.
        if (playerController)
        {
            PlayerControllerSpectate playerControllerSpectate = playerController.GetPlayerControllerSpectate();
            if (playerControllerSpectate)
            {
                playerControllerSpectate.ClientNextSpectator();
            }
        }

        if (nextGlythButton)
        {
            // Button.OnSubmit runs the button's pressed transition and invokes its onClick
            // listeners, so controller input is mirrored on the on-screen button.
            nextGlythButton.OnSubmit(new BaseEventData(EventSystem.current));
        }
    }

    private void PreviousSpectator()
    {
        if (playerController)
        {
            PlayerControllerSpectate playerControllerSpectate = playerController.GetPlayerControllerSpectate();
            if (playerControllerSpectate)
            {
                playerControllerSpectate.ClientPreviousSpectator();
            }
        }

        if (previousGlythButton)
        {
            previousGlythButton.OnSubmit(new BaseEventData(EventSystem.current));
        }
    }

    public void SetSpectating(PlayerController spectating)
    {
        this.spectating = spectating;

        if (playerNameText)
        {
            // A null target shows the fixed text Unknown.
            if (spectating)
            {
                playerNameText.text = spectating.GetPlayerName();
            }
            else
            {
                playerNameText.text = "Unknown";
            }
        }
    }

    protected override void OnLastActiveControllerChanged(Controller controller)
    {
        base.OnLastActiveControllerChanged(controller);

        UpdateGlyths();
    }

    private void UpdateGlyths()
    {
        Rewired.Player player = GetRewiredPlayer();
        // Without a Rewired player no glyph can be chosen, so the current sprites are kept.
        if (player == null)
        {
            return;
        }

        if (previousGlythImage)
        {
            previousGlythImage.sprite = InputGlyphs.GetGlyph(player, PreviousSpectatorAction);
        }

        if (nextGlythImage)
        {
            nextGlythImage.sprite = InputGlyphs.GetGlyph(player, NextSpectatorAction);
        }
    }
}
