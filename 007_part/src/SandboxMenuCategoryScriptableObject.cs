/*
 * Editor-created asset describing one sandbox category: its texture reference, localized title and
 * the props it lists. SandboxManager reads the props to build its spawn allow-list.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "SandboxMenuCategoryScriptableObject", menuName = "ScriptableObjects/Arcade/Sandbox/Menu/SandboxMenuCategoryScriptableObject", order = 1)]
public class SandboxMenuCategoryScriptableObject : ScriptableObject
{

    [SerializeField]
    private AssetReference categoryTexture;

    [SerializeField]
    private LocalizedString categoryTitle;
    [SerializeField]
    private SandboxMenuPropScriptableObject[] propScriptableObjects;
    public SandboxMenuPropScriptableObject[] GetProps()
    {
        return propScriptableObjects;
    }

    /// <summary>
    /// Resolves the title for the current locale on each call.
    /// </summary>
    public string GetCategoryTitle()
    {
        return categoryTitle.GetLocalizedString();
    }

    public AssetReference GetCategoryTexture()
    {
        return categoryTexture;
    }
}
