/*
 * A serializable pair of localized strings that gives the title and description of a network error
 * prompt.
 */
using System;
using UnityEngine.Localization;

[Serializable]
public struct WobblyNetworkErrorDataPrompt
{
    public LocalizedString title;
    public LocalizedString description;
}
