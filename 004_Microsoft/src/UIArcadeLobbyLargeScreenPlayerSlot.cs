/*
 * Renders one player's row on the lobby's large screen: the player's name plus a single status
 * widget. UpdateArcadeLobbyPlayer chooses one state from the player's data, shows that state's
 * widget and hides the rest.
 */
using FMODUnity;
using TMPro;
using UnityEngine;

public class UIArcadeLobbyLargeScreenPlayerSlot : UIElement
{
    [SerializeField]
    private TextMeshProUGUI playerNameText;

    [SerializeField]
    private UIArcadeLobbyLargeScreenPlayerSlotDownload slotDownload;
    [SerializeField]
    private UIArcadeLobbyLargeScreenPlayerSlotReady tickCross;

    [SerializeField]
    private GameObject errorOccuredGameObject;
    [SerializeField]
    private TextMeshProUGUI errorOccuredText;
    [SerializeField]
    private GameObject playerRefusedDownloadGameObject;
    [SerializeField]
    private TextMeshProUGUI playerRefusedDownloadText;
    [SerializeField]
    private GameObject waitingForUserGameObject;


    /// <summary>
    /// Returns with no change if either argument is missing, so the slot keeps whatever it showed
    /// before.
    /// </summary>
    public void UpdateArcadeLobbyPlayer(ArcadeLobbyPlayerController arcadeLobbyPlayerController, ArcadeLobbyPlayer arcadeLobbyPlayer)
    {
        if (arcadeLobbyPlayer == null)
        {
            return;
        }

        if (!arcadeLobbyPlayerController)
        {
            return;
        }

        // At most one flag ends up true, chosen by priority: refusal, then error, then downloaded
        // (tick or cross), then waiting if downloadPercentage is negative, else downloading. For
        // example, a player not refused, with no error, not downloaded and at 40 shows the
        // download widget reading 40%.
        bool bIsTickCross = false;
        bool bIsDownload = false;
        bool bDownloadRefusal = false;
        bool bDownloadError = false;
        bool bIsWaitingForUser = false;

        // check for errors
        if (arcadeLobbyPlayer.bDownloadRefused)
        {
            bDownloadRefusal = true;
        }
        else if (arcadeLobbyPlayer.bError)
        {
            bDownloadError = true;
        }
        else if (arcadeLobbyPlayerController.IsArcadePlayerDownloaded())
        {
            bIsTickCross = true;
        }
        else
        {
            // A negative percentage counts as not started and is shown as waiting for the user.
            if (arcadeLobbyPlayer.downloadPercentage < 0)
            {
                bIsWaitingForUser = true;
            }
            else
            {
                bIsDownload = true;
            }
        }

        if (tickCross)
        {
            // The tick or cross shows readiness, and it appears only once the player has finished
            // the download.
            if (bIsTickCross)
            {
                tickCross.Show();
                tickCross.SetTicked(arcadeLobbyPlayerController.IsArcadePlayerReady());
            }
            else
            {
                tickCross.Hide();
            }
        }

        if (slotDownload)
        {
            if (bIsDownload)
            {
                slotDownload.Show();
                slotDownload.SetPercentage(arcadeLobbyPlayer.downloadPercentage);
            }
            else
            {
                slotDownload.Hide();
            }
        }

        if (waitingForUserGameObject)
        {
            waitingForUserGameObject.SetActive(bIsWaitingForUser);
        }

        if (errorOccuredGameObject)
        {
            errorOccuredGameObject.gameObject.SetActive(bDownloadError);
        }

        if (playerRefusedDownloadGameObject)
        {
            playerRefusedDownloadGameObject.gameObject.SetActive(bDownloadRefusal);
        }
    }


    public void SetPlayerName(string name)
    {
        if (playerNameText)
        {
            playerNameText.text = name;
        }
    }

}
