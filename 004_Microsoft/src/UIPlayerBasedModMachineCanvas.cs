/*
 * The root canvas of the mod machine. It owns two child panels, the mod list and the upload panel,
 * and passes show, hide and refresh calls on to each one if it is assigned. Both children are
 * force-hidden in Awake so they start closed. Showing this canvas turns gameplay input off and the
 * cursor on, and hiding it reverses both.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Steamworks;
using Steamworks.Ugc;

public class UIPlayerBasedModMachineCanvas : UIPlayerBasedCanvas
{
    [SerializeField] private UIPlayerBasedModMachineSelectModCanvas selectModCanvas = default;
    [SerializeField] private UIPlayerBasedModMachineUploadModCanvas uploadUI = default;

    protected override void Awake()
    {
        base.Awake();

        if (selectModCanvas)
        {
            selectModCanvas.ForceHide();
        }

        if (uploadUI)
        {
            uploadUI.ForceHide();
        }
    }

    public void ShowSelectModCanvas(System.Action<PlayerController> requestExit)
    {
        if (selectModCanvas)
        {
            // Passes this canvas so the list panel can open the upload panel. It also passes the
            // exit callback, which the list panel calls with the player when it closes.
            selectModCanvas.Show(this, requestExit);
        }
    }

    public void RefreshSelectModCanvas()
    {
        if (selectModCanvas)
        {
            selectModCanvas.Refresh();
        }
    }

    public void HideSelectModCanvas()
    {
        if (selectModCanvas)
        {
            selectModCanvas.Hide();
        }
    }

    public void ShowUploadUI(GameObject previousSelected)
    {
        if (uploadUI)
        {
            // The list panel passes its back button's GameObject here as previousSelected.
            uploadUI.Show(previousSelected);
        }
    }

    public void HideUploadUI()
    {
        if (uploadUI)
        {
            uploadUI.Hide();
        }
    }

    public override void Show()
    {
        base.Show();

        SetGameplayInputEnabled(false);
        SetCursorVisible(true);
    }

    public override void Hide()
    {
        base.Hide();

        SetGameplayInputEnabled(true);
        SetCursorVisible(false);
    }
}
