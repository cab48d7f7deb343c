/// <summary>
/// Text-item menu whose items are the array given at construction, or one a subclass assigns to
/// menu.
/// </summary>
public class SandboxTextMenu : SandboxMenu<SandboxMenuItemText>
{
    protected SandboxMenuItemText[] menu;

    public SandboxTextMenu(string menuTitle, params SandboxMenuItemText[] menu) : base(menuTitle)
    {
        this.menu = menu;
    }

    public override SandboxMenuItem[] GetMenu()
    {
        return menu;
    }
}
