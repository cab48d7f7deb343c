/*
 * Stores NPC dialog lines, each with a localized string and a plain text fallback, and checks that
 * the two agree.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public struct NPCDialogLineData
{
    public LocalizedString textLocalized;
    public string text;
    public NPCDialogLineType lineType;

    /// <summary>
    /// A line fails when its plain text is set and differs from the localized string, or when the
    /// lookup throws. Empty plain text always passes.
    /// </summary>
    public bool Validate()
    {
        try
        {
            if (!string.IsNullOrEmpty(text) && text != textLocalized.GetLocalizedString())
            {
                return false;
            }
        }
        catch(Exception e)
        {
            Debug.LogError(e);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Prefers the localized string and falls back to the plain text when none is assigned.
    /// </summary>
    public string GetText()
    {
        if (textLocalized != null && !textLocalized.IsEmpty)
        {
            return textLocalized.GetLocalizedString();
        }
        else
        {
            return text;
        }
    }
    
    public void SetText(string text)
    {
        this.text = text;
    }
}

[CreateAssetMenu(fileName = "NPCDialogData", menuName = "ScriptableObjects/Dialog/NPCDialogData", order = 1)]
public class NPCDialogScriptableObject : ScriptableObject
{
    [SerializeField]
    private NPCDialogLineData[] dialogLines;

    /// <summary>
    /// Stops at the first failing line.
    /// </summary>
    public bool Validate()
    {
        foreach (var dialogLineData in dialogLines)
        {
            if (!dialogLineData.Validate())
            {
                return false;
            }
        }

        return true;
    }

    public NPCDialogLineData[] GetDialogLines()
    {
        return dialogLines;
    }
}
