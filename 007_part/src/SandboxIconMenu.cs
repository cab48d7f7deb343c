/*
 * Menu holding a fixed array of icon items, returned as the base item type through reference-array
 * covariance.
 */
using UnityEngine;

public class SandboxIconMenu : SandboxMenu<SandboxMenuItemIcon>
{
    protected SandboxMenuItemIcon[] menu;

    public SandboxIconMenu(string menuTitle, SandboxMenuItemIcon[] menu) : base(menuTitle)
    {
        this.menu = menu;
    }

    public override SandboxMenuItem[] GetMenu()
    {
        SandboxMenuItem[] boxedMenu = menu;
        return boxedMenu;
    }
}
