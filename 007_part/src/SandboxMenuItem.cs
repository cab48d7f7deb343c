/*
 * Menu entries pair a callback with either an icon reference or a title text. Invoking an entry
 * passes the given player controller to the callback, and an entry with a null callback does
 * nothing. Both the callback and the display data are fixed at construction.
 */
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

public abstract class SandboxMenuItem
{
    readonly SandboxMenuItemCallback callback;

    public SandboxMenuItem(SandboxMenuItemCallback callback)
    {
        this.callback = callback;
    }

    public void Invoke(PlayerController playerController)
    {
        callback?.Invoke(playerController);
    }
}

public class SandboxMenuItemIcon : SandboxMenuItem
{
    public readonly AssetReference iconTextureReference;

    public SandboxMenuItemIcon(AssetReference iconTextureReference, SandboxMenuItemCallback callback) : base(callback)
    {
        this.iconTextureReference = iconTextureReference;
    }
}

public class SandboxMenuItemText : SandboxMenuItem
{
    public readonly string titleText;

    public SandboxMenuItemText(string titleText, SandboxMenuItemCallback callback) : base(callback)
    {
        this.titleText = titleText;
    }
}
