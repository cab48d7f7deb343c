/*
 * Base for sandbox menus. Each menu has a title and a list of items, and forwards navigation to
 * the canvas it was given.
 */
using HawkNetworking;
using UnityEngine;

public abstract class SandboxMenuBase
{
    public readonly string title;

    /// <summary>
    /// Null until SetMenuCanvas is called; Refresh, DisplayMenu, Back and Exit do nothing while it
    /// is unset.
    /// </summary>
    UIPlayerBasedSandBoxMenuCanvas menuCanvas;

    public abstract SandboxMenuItem[] GetMenu();

    public SandboxMenuBase(string title)
    {
        this.title = title;
    }

    public void SetMenuCanvas(UIPlayerBasedSandBoxMenuCanvas menuCanvas)
    {
        this.menuCanvas = menuCanvas;
    }

    public void Refresh()
    {
        if (menuCanvas)
        {
            menuCanvas.DisplayMenu(this, false);
        }
    }

    public void DisplayMenu(SandboxMenuBase menu)
    {
        if (menuCanvas)
        {
            menuCanvas.DisplayMenu(menu, true);
        }
    }

    public void Back(PlayerController playerController)
    {
        if(menuCanvas)
        {
            menuCanvas.Back(this);
        }
    }

    public void Exit(PlayerController playerController)
    {
        if (menuCanvas)
        {
            menuCanvas.Exit(this);
        }
    }
}

/// <summary>
/// The item type parameter only constrains subclasses; no member here uses it.
/// </summary>
public abstract class SandboxMenu<T> : SandboxMenuBase where T : SandboxMenuItem
{
    public SandboxMenu(string title) : base(title) { }
}
