/*
 * Answer-button panel that stores a callback, then reports which of A to D the player clicked and
 * hides itself.
 */
using UnityEngine;

public class UIJobComponentJobAnswerButtons : UIPlayerBasedElement
{
    System.Action<PlayerController, JobAnswerButtonType> onButtonClicked = null;




    public void Show(System.Action<PlayerController, JobAnswerButtonType> onButtonClicked)
    {
        this.onButtonClicked = onButtonClicked;
        Show();
    }

    /// <summary>
    /// While the panel is shown, the minimap is hidden and locked with this panel as the lock
    /// owner, gameplay input is off and the cursor is visible; Hide undoes each of these.
    /// </summary>
    public override void Show()
    {
        base.Show();

        if (playerController)
        {
            playerController.SetMinimapVisible(false);
            playerController.LockMinimap(this);
        }

        SetGameplayInputEnabled(false);
        SetCursorVisible(true);
    }

    public override void Hide()
    {
        base.Hide();

        if (playerController)
        {
            playerController.UnlockMinimap(this);
            playerController.SetMinimapVisible(true);
        }

        SetGameplayInputEnabled(true);
        SetCursorVisible(false);
    }

    /// <summary>
    /// The callback runs before Hide and stays stored, so a later Show() without arguments reuses
    /// it.
    /// </summary>
    public void OnAButtonClicked()
    {
        onButtonClicked?.Invoke(playerController, JobAnswerButtonType.A);
        Hide();
    }

    public void OnBButtonClicked()
    {
        onButtonClicked?.Invoke(playerController, JobAnswerButtonType.B);
        Hide();
    }

    public void OnCButtonClicked()
    {
        onButtonClicked?.Invoke(playerController, JobAnswerButtonType.C);
        Hide();
    }

    public void OnDButtonClicked()
    {
        onButtonClicked?.Invoke(playerController, JobAnswerButtonType.D);
        Hide();
    }
}
