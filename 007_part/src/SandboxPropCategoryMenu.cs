/*
 * Builds an icon menu listing the prop categories of one spawner group; choosing an icon opens a
 * prop menu for that category, titled with the category's title and filled with its props.
 */
using System.Collections.Generic;
using UnityEngine.Localization;
using UnityEngine.UI;

public class SandboxPropCategoryMenu : SandboxIconMenu
{
    private SandBoxMenuPropSpawnerCategory category = null;

    public SandboxPropCategoryMenu(string menuTitle, SandBoxMenuPropSpawnerCategory category) : base(menuTitle, null)
    {
        this.category = category;
    }

    public override SandboxMenuItem[] GetMenu()
    {
        List<SandboxMenuItem> menu = new List<SandboxMenuItem>();

        // Items are rebuilt on every call, and null entries in the category array are skipped, so
        // the menu can be shorter than the array.
        for (int i = 0; i < category.sandboxMenuCategories.Length; i++)
        {
            SandboxMenuCategoryScriptableObject propCategory = category.sandboxMenuCategories[i];
            if (propCategory)
            {
                menu.Add(new SandboxMenuItemIcon(propCategory.GetCategoryTexture(), (x) =>
                {
                    DisplayMenu(new SandboxPropMenu(propCategory.GetCategoryTitle(), x, propCategory.GetProps()));
                }));
            }
        }

        return menu.ToArray();
    }
}
