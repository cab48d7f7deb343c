/*
 * A per-player song-picker canvas. ShowJukeBox rebuilds a grid of numbered song buttons for an
 * inclusive range and sets explicit controller navigation between them and a back button. It then
 * shows the canvas with gameplay input off and the cursor visible. Clicking a song sends its
 * number to the stored jukebox, and the back button asks that jukebox to exit for this canvas's
 * player. The song buttons are held in a list and destroyed on each rebuild.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedJukeBoxCanvas : UIPlayerBasedCanvas
{
    [SerializeField] private UIPlayerBasedJukeBoxSongButton songButtonPrefab = default;
    [SerializeField] private Transform buttonContent = default;
    [SerializeField] private Button backButton = default;

    private JukeBox jukeBox;
    private List<UIPlayerBasedJukeBoxSongButton> songButtons = new List<UIPlayerBasedJukeBoxSongButton>();

    protected override void Awake()
    {
        base.Awake();

        if (backButton)
        {
            backButton.onClick.AddListener(OnBackButtonClicked);
        }
    }

    public void ShowJukeBox(JukeBox jukeBox, int minSongRange, int maxSongRange)
    {
        this.jukeBox = jukeBox;

        DeleteAllButtons();

        // The range is inclusive: 3 to 7 creates five buttons numbered 3 through 7.
        for (int i = minSongRange; i <= maxSongRange; i++)
        {
            UIPlayerBasedJukeBoxSongButton songButton = Instantiate(songButtonPrefab, buttonContent, false);

            if (songButton)
            {
                songButton.SetSongNumber(i);
                songButton.onButtonClicked += OnButtonClicked;

                songButtons.Add(songButton);
            }
        }

        // This expects a GridLayoutGroup on buttonContent and uses its constraintCount as the
        // number of buttons in each row.
        int rowCount = buttonContent.GetComponent<GridLayoutGroup>().constraintCount;
        for (int i = 0; i < songButtons.Count; i++)
        {
            // This is the column within the row. With 4 buttons per row, index 6 is column 2, so
            // left is 5, right is 7, up is 2, and down is 10 if it exists.
            int xIndex = i % rowCount;

            Button currentButton = GetSongButtonAtIndex(i)?.GetComponent<Button>();

            // The first and last columns get no horizontal neighbour, so left and right never wrap
            // to another row. A missing index beyond the end also gives null.
            Button leftButton = xIndex != 0 ? GetSongButtonAtIndex(i - 1)?.GetComponent<Button>() : null;
            Button rightButton = xIndex != (rowCount - 1) ? GetSongButtonAtIndex(i + 1)?.GetComponent<Button>() : null;

            Button upButton = GetSongButtonAtIndex(i - rowCount)?.GetComponent<Button>();
            Button downButton = GetSongButtonAtIndex(i + rowCount)?.GetComponent<Button>();

            // The top row has nothing above it and the lowest buttons have nothing below them, so
            // in both directions they fall back to the back button.
            if (!upButton)
            {
                upButton = backButton;
            }

            if (!downButton)
            {
                downButton = backButton;
            }

            // Navigation is a struct, so it is copied, edited and then assigned back to take
            // effect.
            Navigation buttonNavigation = currentButton.navigation;
            buttonNavigation.mode = Navigation.Mode.Explicit;

            buttonNavigation.selectOnLeft = leftButton;
            buttonNavigation.selectOnRight = rightButton;
            buttonNavigation.selectOnUp = upButton;
            buttonNavigation.selectOnDown = downButton;

            currentButton.navigation = buttonNavigation;
        }

        UIPlayerBasedJukeBoxSongButton firstSongButton = GetSongButtonAtIndex(0);
        if (firstSongButton)
        {
            Button button = firstSongButton.GetComponent<Button>();
            if (button)
            {
                SetFirstSelected(button.gameObject, true);
            }
        }

        if (backButton)
        {
            Navigation buttonNavigation = backButton.navigation;
            buttonNavigation.mode = Navigation.Mode.Explicit;

            // From the back button, up goes to the last song and down to the first, which closes
            // the vertical loop. With no songs, both links are null.
            buttonNavigation.selectOnUp = GetSongButtonAtIndex(songButtons.Count - 1)?.GetComponent<Button>();
            buttonNavigation.selectOnDown = GetSongButtonAtIndex(0)?.GetComponent<Button>();

            backButton.navigation = buttonNavigation;
        }

        Show();
    }

    private void OnBackButtonClicked()
    {
        if (jukeBox)
        {
            jukeBox.Exit(GetPlayerController());
        }
    }

    private UIPlayerBasedJukeBoxSongButton GetSongButtonAtIndex(int index)
    {
        // Out-of-range indices return null, so neighbour lookups at the grid edges need no extra
        // checks.
        if (index < 0 || index >= songButtons.Count)
        {
            return null;
        }

        return songButtons[index];
    }

    private void DeleteAllButtons()
    {
        foreach (UIPlayerBasedJukeBoxSongButton button in songButtons)
        {
            if (button)
            {
                // Destroy takes effect at the end of the frame. The list is cleared at once, so
                // the new buttons start at index 0.
                Destroy(button.gameObject);
            }
        }

        songButtons.Clear();
    }

    public override void Show()
    {
        base.Show();

        // Opening hands control to the UI by turning gameplay input off and showing the cursor.
        // Hide restores both.
        SetGameplayInputEnabled(false);
        SetCursorVisible(true);
    }

    public override void Hide()
    {
        base.Hide();

        SetGameplayInputEnabled(true);
        SetCursorVisible(false);
    }

    private void OnButtonClicked(UIPlayerBasedJukeBoxSongButton songButton)
    {
        int songNumber = songButton.GetSongNumber();

        if (jukeBox)
        {
            jukeBox.ClientSetSong(songNumber);
        }
    }
}
