using Rewired;
using Rewired.Data.Mapping;
using TMPro;
using UnityEngine;

/// <summary>
/// Button pictures (glyphs) for Rewired actions. The glyph sprite sets are art that this build
/// does not hold, so no glyph is found: callers keep their current sprite and plain text.
/// </summary>
public static class InputGlyphs
{
    public static Sprite GetGlyph(Player player, string actionName)
    {
        return null;
    }

    /// <summary>
    /// Replaces action names in text with inline glyph sprites from spriteAsset; without glyph
    /// sprite sets the text comes back unchanged and spriteAsset is null.
    /// </summary>
    public static string ReplaceActionTextWithGlypths(string text, Player player, out TMP_SpriteAsset spriteAsset)
    {
        spriteAsset = null;
        return text;
    }

    /// <summary>The first enabled element map on controller that is bound to the action.</summary>
    public static ActionElementMap GetActionElementMap(Player player, Controller controller, int actionId)
    {
        if (player == null || controller == null)
        {
            return null;
        }
        return player.controllers.maps.GetFirstElementMapWithAction(controller, actionId, true);
    }

    /// <summary>This platform has no default joystick hardware map.</summary>
    public static HardwareJoystickMap GetDefaultPlatformJoystickHardwareMap()
    {
        return null;
    }
}
