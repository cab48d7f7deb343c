/*
 * A singleton canvas that hosts the controls and remap panels for one player controller. It starts
 * hidden, calls PauseInput when shown and ResumeInput when hidden. Show(playerController) stores
 * the player, force-hides both panels and opens the remap panel first. Awake gives both panels a
 * back-reference, so the controls panel can switch to remap or close the canvas.
 */
using Rewired;
using UnityEngine;

public class UIControlsCanvasInstance : UnitySingleton<UIControlsCanvas> { }

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Prefab, true, "Prefabs/UI/Controls-Canvas", false, true)]
public class UIControlsCanvas : UICanvas
{
    [SerializeField]
    private UIControlsElement controlsElement;

    [SerializeField]
    private UIRemapElement remapElement;

    private PlayerController playerController;

    protected override void Awake()
    {
        base.Awake();

        Hide();

        controlsElement?.Set(this);
        remapElement?.Set(this);
    }

    public void ShowRemapUI()
    {
        if(remapElement)
        {
            remapElement.Show(playerController);
        }
    }

    public void ShowControlsUI()
    {
        if (controlsElement)
        {
            controlsElement.Show(playerController);
        }
    }

    public override void Show()
    {
        base.Show();
        PauseInput();
    }

    public override void Hide()
    {
        base.Hide();
        ResumeInput();
    }

    public void Show(PlayerController playerController)
    {
        // This must be stored before the panels open, because ShowRemapUI and ShowControlsUI pass
        // this field on.
        this.playerController = playerController;

        HideAll();

        Show();

        ShowRemapUI();
    }

    private void HideAll()
    {
        if(controlsElement)
        {
            controlsElement.ForceHide();
        }

        if(remapElement)
        {
            remapElement.ForceHide();
        }
    }
}
