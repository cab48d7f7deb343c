/*
 * MinimapIconMapInfo holds an optional icon plus a title and description. Each text is available
 * as a serialized localized string or as a plain string set only in code. The getters prefer the
 * localized value when it is set and not empty, and otherwise return the plain string.
 * MinimapIconMapInfoData wraps one instance in an asset.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

[Serializable]
public class MinimapIconMapInfo {
    [SerializeField]
    private Sprite overrideIcon;
    [SerializeField]
    private LocalizedString titleLocalized;
    /// <summary>
    /// Not serialized, so it is empty on assets and is set only through the constructor or
    /// SetTitle.
    /// </summary>
    private string title;
    [SerializeField]
    private LocalizedString descriptionLocalized;
    /// <summary>
    /// Not serialized; it can be given only through the plain-string constructor, since
    /// SetDescription takes a localized string.
    /// </summary>
    private string description;


    public MinimapIconMapInfo() {
    }

    public MinimapIconMapInfo(string title, string description, Sprite overrideIcon = null) {
        this.overrideIcon = overrideIcon;
        this.title = title;
        this.description = description;
    }

    public MinimapIconMapInfo(LocalizedString titleLocalized, LocalizedString descriptionLocalized, Sprite overrideIcon = null) {
        this.overrideIcon = overrideIcon;
        this.titleLocalized = titleLocalized;
        this.descriptionLocalized = descriptionLocalized;
    }

    public void SetOverrideIcon(Sprite overrideIcon) {
        this.overrideIcon = overrideIcon;
    }

    public void SetTitle(string title) {
        this.title = title;
    }

    public void SetDescription(LocalizedString descriptionLocalized) {
        this.descriptionLocalized = descriptionLocalized;
    }

    public Sprite GetOverrideIcon() {
        return overrideIcon;
    }

    /// <summary>
    /// Localized text wins: if an asset assigns a localized title, SetTitle changes nothing
    /// visible. An object built from plain strings has a null titleLocalized and returns the plain
    /// title.
    /// </summary>
    public string GetTitle() {
        if (null != titleLocalized && !titleLocalized.IsEmpty) {
            return titleLocalized.GetLocalizedString();
        } 
        return title;
    }

    public string GetDescription() {
        if (null != descriptionLocalized && !descriptionLocalized.IsEmpty) {
            return descriptionLocalized.GetLocalizedString();
        } 
        return description;
    }
}

[CreateAssetMenu(fileName = "MinimapIconMapInfoData", menuName = "ScriptableObjects/Data/MinimapIconMapInfoData", order = 1)]
public class MinimapIconMapInfoData : ScriptableObject
{
    [SerializeField]
    private MinimapIconMapInfo data;

    public MinimapIconMapInfo GetInfoData() {
        return data;
    }
}
