/*
 * Builds a fixed icon menu of spawnable props once, in the constructor; each icon asks the scene's
 * sandbox manager to spawn its prop.
 */
using System.Collections.Generic;

public class SandboxPropMenu : SandboxIconMenu
{
    public SandboxPropMenu(string menuTitle, PlayerController playerController, SandboxMenuPropScriptableObject[] propScriptableObjects) : base(menuTitle, null)
    {
        List<SandboxMenuItemIcon> menu = new List<SandboxMenuItemIcon>();

        // Create menu for all prop scriptable objects.
        foreach (SandboxMenuPropScriptableObject propScriptableObject in propScriptableObjects)
        {
            SandboxMenuPropScriptableObject propInstance = propScriptableObject;

            // Null or invalid prop assets get no icon.
            if (propInstance && propInstance.IsValid())
            {
                menu.Add(new SandboxMenuItemIcon(propInstance.GetPropTexture(), (x) =>
                {
                    // The manager is looked up at click time, and the spawn uses the player given
                    // to the constructor, not the clicking player x.
                    SandboxManager sandboxManager = UnityEngine.Object.FindObjectOfType<SandboxManager>();
                    if (sandboxManager)
                    {
                        sandboxManager.ClientSpawnProp(playerController, propInstance);
                    }
                }));
            }
        }

        this.menu = menu.ToArray();
    }
}
