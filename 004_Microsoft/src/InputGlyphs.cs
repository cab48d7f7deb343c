using System.Collections.Generic;
using Rewired;
using Rewired.Data.Mapping;
using TMPro;
using UnityEngine;

/// <summary>
/// Button pictures (glyphs) for Rewired actions. The glyph of an action is the one of the element
/// it is bound to on the player's controller (the one used last), so two actions on one button
/// share a glyph and actions on different buttons do not. The glyph art is not in this build: each
/// bound element gets a blank placeholder sprite, the same one each time it is asked for.
/// </summary>
public static class InputGlyphs
{
    private const string PositiveSuffix = ":P";
    private const string NegativeSuffix = ":N";

    private static readonly Dictionary<string, Sprite> placeholderGlyphs = new Dictionary<string, Sprite>();

    /// <summary>
    /// The glyph of the element the action is bound to on the player's controller, or null when it
    /// is bound to none. "Action:P" and "Action:N" name the positive and negative half of an axis.
    /// </summary>
    public static Sprite GetGlyph(Player player, string actionName)
    {
        if (player == null || string.IsNullOrEmpty(actionName))
        {
            return null;
        }

        Pole? pole = null;
        if (actionName.EndsWith(PositiveSuffix))
        {
            pole = Pole.Positive;
            actionName = actionName.Substring(0, actionName.Length - PositiveSuffix.Length);
        }
        else if (actionName.EndsWith(NegativeSuffix))
        {
            pole = Pole.Negative;
            actionName = actionName.Substring(0, actionName.Length - NegativeSuffix.Length);
        }

        InputAction action = ReInput.mapping.GetAction(actionName);
        if (action == null)
        {
            return null;
        }

        foreach (Controller controller in GetGlyphControllers(player))
        {
            ActionElementMap elementMap = GetActionElementMap(player, controller, action.id, pole);
            if (elementMap != null)
            {
                return GetPlaceholderGlyph(controller, elementMap, pole);
            }
        }
        return null;
    }

    /// <summary>
    /// Replaces action names in text with inline glyph sprites from spriteAsset; the glyph sprite
    /// assets are art this build does not hold, so the text comes back unchanged and spriteAsset is
    /// null.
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

    /// <summary>
    /// The controller the player used last; keyboard and mouse count as one. Before any is used,
    /// the player's gamepads, then keyboard and mouse.
    /// </summary>
    private static IEnumerable<Controller> GetGlyphControllers(Player player)
    {
        Controller lastActive = player.controllers.GetLastActiveController();
        if (lastActive != null && lastActive.type == ControllerType.Joystick)
        {
            yield return lastActive;
            yield break;
        }
        if (lastActive == null)
        {
            foreach (Joystick joystick in player.controllers.Joysticks)
            {
                yield return joystick;
            }
        }
        if (player.controllers.Keyboard != null)
        {
            yield return player.controllers.Keyboard;
        }
        if (player.controllers.Mouse != null)
        {
            yield return player.controllers.Mouse;
        }
    }

    private static ActionElementMap GetActionElementMap(Player player, Controller controller, int actionId, Pole? pole)
    {
        if (pole == null)
        {
            return GetActionElementMap(player, controller, actionId);
        }

        foreach (ControllerMap map in player.controllers.maps.GetAllMaps(controller.type))
        {
            if (map.controllerId != controller.id || !map.enabled)
            {
                continue;
            }
            foreach (ActionElementMap elementMap in map.GetElementMapsWithAction(actionId))
            {
                // A full axis covers both halves; a button or half axis only the one it pushes.
                if (elementMap.enabled && (elementMap.axisRange == AxisRange.Full || elementMap.axisContribution == pole.Value))
                {
                    return elementMap;
                }
            }
        }
        return null;
    }

    private static Sprite GetPlaceholderGlyph(Controller controller, ActionElementMap elementMap, Pole? pole)
    {
        string key = controller.type + "/" + controller.hardwareTypeGuid + "/" + elementMap.elementType + "/" + elementMap.elementIdentifierId;
        if (pole != null && elementMap.axisRange == AxisRange.Full)
        {
            key += "/" + pole.Value;
        }

        Sprite sprite;
        if (!placeholderGlyphs.TryGetValue(key, out sprite) || !sprite)
        {
            sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            sprite.name = "Glyph " + key;
            placeholderGlyphs[key] = sprite;
        }
        return sprite;
    }
}
