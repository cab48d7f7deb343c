/*
 * Collects input hints that other objects register under a handle, then shows a filtered subset on
 * the player's hint canvas. Adding and removing hints updates a per-handle lookup keyed by action
 * name and a flat list of every hint, and sets a dirty flag. At most every 0.2 seconds, a dirty
 * set is rebuilt. Hints sharing a glyph are reduced to one, then hints are hidden by the options
 * or by hide handles unless they override. Each frame with gameplay input enabled, every surviving
 * hint's onAction runs with the Rewired player, and hints whose handle has become a destroyed
 * Unity object are removed automatically.
 */
using Rewired;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One hint for one action under one handle. Calling AddHint again for the same pair overwrites
/// these fields in place.
/// </summary>
public class InputHintData
{
    public object handle;
    public string actionName;
    public string hintText;
    public int orderLayer;
    public InputHintAction onAction;
    public bool bOverrideHideOption;

    public InputHintData(object handle)
    {
        this.handle = handle;
    }
}

/// <summary>
/// Holds one handle's hints keyed by action name. AddHint uses Dictionary.Add, so a duplicate
/// action name throws, which is why callers check TryGetHint first.
/// </summary>
public class InputObjectHints
{
    readonly object handle;
    readonly Dictionary<string, InputHintData> hints = new Dictionary<string, InputHintData>();

    public InputObjectHints(object handle)
    {
        this.handle = handle;
    }

    public void AddHint(InputHintData hint)
    {
        hints.Add(hint.actionName, hint);
    }

    public bool RemoveHint(InputHintData hint)
    {
        return RemoveHint(hint.actionName);
    }

    public bool RemoveHint(string actionName)
    {
        return hints.Remove(actionName);
    }

    public bool TryGetHint(string actionName, out InputHintData hint)
    {
        if(hints.TryGetValue(actionName, out hint))
        {
            return true;
        }
        return false;
    }

    public int GetHintCount()
    {
        return hints.Count;
    }

    public bool IsValid()
    {
        // The cast makes the comparison use Unity's equality, which treats destroyed objects as
        // null. A handle that is not a UnityEngine.Object makes the cast throw.
        return (UnityEngine.Object)handle != null;
    }

    public object GetHandle()
    {
        return handle;
    }
}

public class PlayerControllerInputHint : MonoBehaviour
{
    public System.Action onInputHintChanged;
    public System.Action onInputHintActionNameChanged;

    PlayerController playerController;

    PlayerControllerInputManager playerControllerInputManager;

    Rewired.Player player;

    PlayerBasedUI playerBasedUI;

    UIPlayerBasedGameplayInputHintCanvas inputHintCanvas;

    /// <summary>
    /// Per-handle lookup; a handle's entry is removed once its last hint is removed.
    /// </summary>
    readonly Dictionary<object, InputObjectHints> activeHints = new Dictionary<object, InputObjectHints>();
    /// <summary>
    /// Flat list in insertion order that each rebuild starts from.
    /// </summary>
    readonly List<InputHintData> allHintsData = new List<InputHintData>();

    /// <summary>
    /// Hints left after glyph deduplication; these receive onAction every frame, whether or not
    /// they are shown.
    /// </summary>
    readonly List<InputHintData> validActiveHints = new List<InputHintData>();
    /// <summary>
    /// Valid hints minus those hidden by the options or by hide handles; this is what the canvas
    /// displays.
    /// </summary>
    readonly List<InputHintData> showActiveHints = new List<InputHintData>();

    readonly HashSet<object> hideInputHintHandles = new HashSet<object>();

    bool bHintsDirty = false;
    /// <summary>
    /// Time of the last dirty check, not of the last change.
    /// </summary>
    float hintsDirtyTime = 0;

    private void Awake()
    {
        playerController = GetComponent<PlayerController>();
        playerControllerInputManager = GetComponent<PlayerControllerInputManager>();
    
        if(playerControllerInputManager)
        {
            playerControllerInputManager.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;
        }

        if(playerController)
        { 
            playerController.onPlayerBasedUIAssigned += OnPlayerBasedUIAssigned;
        }
    }

    void Update()
    {
        UpdateHints();
        UpdateDeletedButNotClearedHints();
    }

    void UpdateDeletedButNotClearedHints()
    {
        if (allHintsData.Count > 0)
        {
            for (int i = allHintsData.Count - 1; i >= 0; --i)
            {
                // The bound check is needed because RemoveHints can delete several entries in one
                // call, which can leave i past the end of the list.
                if (i < allHintsData.Count && (UnityEngine.Object)allHintsData[i].handle == null)
                {
                    RemoveHints(allHintsData[i].handle);
                }
            }
        }
    }

    void UpdateHints()
    {
        if (player == null)
            return;

        if (!inputHintCanvas)
            return;

        // Throttles rebuilds. Example: after a check at 0.95, changes at 1.00 and 1.05 cause a
        // single rebuild at the first frame at or after 1.15.
        if(Time.time - hintsDirtyTime >= 0.2f)
        { 
            hintsDirtyTime = Time.time;
            CheckHintsDirty();
        }

        if(playerControllerInputManager.IsGameplayInputEnabled())
        { 
            for(int i = 0; i < validActiveHints.Count; ++i)
            {
                InputHintData hint = validActiveHints[i];   

                hint.onAction?.Invoke(hint, player);
            }
        }
    }

    void CheckHintsDirty()
    {
        if (!bHintsDirty)
            return;

        bHintsDirty = false;

        validActiveHints.Clear();
        showActiveHints.Clear();

        // Both lists start as identical copies, so a single index j removes the same hint from
        // each.
        validActiveHints.AddRange(allHintsData);
        showActiveHints.AddRange(allHintsData);

        SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
        bool bShowInputHints = true;

        if (optionsData != null)
        {
            bShowInputHints = optionsData.bShowInputHints;
        }

        if(hideInputHintHandles.Count > 0)
            bShowInputHints = false;

        // Override Sprite

        for (int i = validActiveHints.Count - 1; i >= 0; --i)
        {
            InputHintData activeHint = validActiveHints[i];

            Sprite tempSprite = InputGlyphs.GetGlyph(player, activeHint.actionName);

            for (int j = validActiveHints.Count - 1; j >= 0; --j)
            {
                InputHintData targetHint = validActiveHints[j];

                if (targetHint != activeHint && targetHint.orderLayer >= activeHint.orderLayer && InputGlyphs.GetGlyph(player, targetHint.actionName) == tempSprite)
                {
                    validActiveHints.RemoveAt(j);
                    showActiveHints.RemoveAt(j);
                    break;
                }
            }
        }

        // Show
        if(showActiveHints.Count > 0)
        {
            for(int i = showActiveHints.Count - 1; i >= 0; --i)
            {
                // A hint is dropped only when hints are hidden, by the option or by any hide
                // handle, and the hint does not set bOverrideHideOption.
                if(!bShowInputHints && !showActiveHints[i].bOverrideHideOption)
                {
                    showActiveHints.RemoveAt(i);
                }
            }
        }

        inputHintCanvas.SetHints(showActiveHints);

        onInputHintChanged?.Invoke();
    }

    /// <summary>
    /// Re-adding the same handle and action updates that hint in place.
    /// onInputHintActionNameChanged fires only when a new action name is added, and the set is
    /// always marked dirty.
    /// </summary>
    public void AddHint(object handle, string actionName, string hintText, InputHintAction onAction, int orderLayer = 0, bool bOverrideHideOption = false)
    {
        InputObjectHints inputObjectHints = null;

        if (!activeHints.TryGetValue(handle, out inputObjectHints))
        {
            inputObjectHints = new InputObjectHints(handle);
            activeHints.Add(handle, inputObjectHints);
        }

        if (inputObjectHints != null) 
        { 
            InputHintData hint = null;

            if (!inputObjectHints.TryGetHint(actionName, out hint))
            {
                hint = new InputHintData(handle);
                hint.actionName = actionName;
                inputObjectHints.AddHint(hint);

                allHintsData.Add(hint);

                onInputHintActionNameChanged?.Invoke();
            }

            if (hint != null)
            { 
                hint.bOverrideHideOption = bOverrideHideOption;
                hint.hintText = hintText;
                hint.orderLayer = orderLayer;
                hint.onAction = onAction;
            }
        }

        bHintsDirty = true;
    }

    /// <summary>
    /// Marks the set dirty even when nothing matched.
    /// </summary>
    public void RemoveHint(object handle, string actionName)
    {
        InputObjectHints inputObjectHints;

        if (activeHints.TryGetValue(handle, out inputObjectHints))
        {
            if (inputObjectHints.RemoveHint(actionName))
            {
                for (int i = allHintsData.Count - 1; i >= 0; --i)
                {
                    if (allHintsData[i].handle == handle && allHintsData[i].actionName == actionName)
                    {
                        allHintsData.RemoveAt(i);
                    }
                }

                if (inputObjectHints.GetHintCount() == 0)
                {
                    activeHints.Remove(handle);
                }

                onInputHintActionNameChanged?.Invoke();
            }
        }

        bHintsDirty = true;
    }

    /// <summary>
    /// Marks the set dirty only if the handle had hints.
    /// </summary>
    public void RemoveHints(object handle)
    {
        if (activeHints.Remove(handle))
        {
            bHintsDirty = true;

            if (allHintsData.Count > 0)
            {
                for (int i = allHintsData.Count - 1; i >= 0; --i)
                {
                    if (allHintsData[i].handle == handle)
                    {
                        allHintsData.RemoveAt(i);
                    }
                }
            }
        }
    }

    private void OnRewiredPlayerAssigned(Player player)
    {
        this.player = player;
    }

    private void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        this.playerBasedUI = playerBasedUI;

        if (playerBasedUI)
        {
            var gameplay = playerBasedUI.GetUIGameplayCanvas();

            if (gameplay)
            {
                var game = gameplay.GetGameCanvas();

                if (game)
                {
                    inputHintCanvas = game.GetInputHintCanvas();
                }
            }
        }
    }

    /// <summary>
    /// Matches by glyph rather than by action name, against the last rebuilt list, so the answer
    /// can lag changes by up to the 0.2-second throttle.
    /// </summary>
    public bool ContainsAction(string actionName)
    {
        Sprite targetGlyph = InputGlyphs.GetGlyph(player, actionName);

        for (int i = 0; i < validActiveHints.Count; ++i)
        {
            if (InputGlyphs.GetGlyph(player, validActiveHints[i].actionName) == targetGlyph)
            {
                return true;
            }
        }

        return false;
    }

    public void HideInputHints(object handle)
    { 
        // The set ignores duplicates, so one ShowInputHints call with the same handle undoes any
        // number of hides.
        if (hideInputHintHandles.Add(handle))
            bHintsDirty = true;
    }

    public void ShowInputHints(object handle)
    { 
        if (hideInputHintHandles.Remove(handle))
            bHintsDirty = true;
    }
}
