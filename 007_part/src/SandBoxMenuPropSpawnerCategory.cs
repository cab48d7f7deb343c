/*
 * Serialized pairing of a localized title with the prop category assets it groups.
 */
using System;
using UnityEngine.Localization;

[Serializable]
public class SandBoxMenuPropSpawnerCategory
{
    public LocalizedString titleText = null;
    public SandboxMenuCategoryScriptableObject[] sandboxMenuCategories = null;
}
