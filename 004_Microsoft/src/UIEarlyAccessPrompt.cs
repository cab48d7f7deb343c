/*
 * Shows a prompt that takes the place of another UIElement. Showing it hides the element handed to
 * ShowEarlyAccess, and hiding it shows that element again and restores its first selection. While
 * the prompt is open, Update pulls the selection back to the prompt's first selected object
 * whenever it drifts.
 */
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using UnityEngine.SceneManagement;

public class UIEarlyAccessPrompt : UIElement
{
    [SerializeField]
    private Button okButton;

    private UIElement previousShowing;

    protected override void Awake()
    {
        base.Awake();

        if (okButton)
        {
            okButton.onClick.AddListener(OnOkButtonClicked);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // With the stored element cleared, a later Hide won't show it again.
        previousShowing = null;
    }

    public void ShowEarlyAccess(UIElement previousShowing)
    {
        this.previousShowing = previousShowing;
        Show();
    }

    public void HideEarlyAccess(bool bShowPrevious = true)
    {
        if (!bShowPrevious)
        {
            previousShowing = null;
        }

        Hide();
    }

    public override void Show()
    {
        if (previousShowing)
        {
            previousShowing.Hide();
        }

        base.Show();
    }

    public override void Hide()
    {
        // Keeps a second Hide from showing the stored element again.
        if (!IsShowing())
        {
            return;
        }

        if (previousShowing)
        {
            previousShowing.Show();
            previousShowing.SetFirstSelected();
            previousShowing = null;
        }

        base.Hide();
    }

    private void Update()
    {
        if (GetFirstSelected() != GetSelected())
        {
            SetFirstSelected();
        }
    }

    private void OnOkButtonClicked()
    {
        Hide();
    }
}
