/*
 * Keeps one icon on the progress line for each assigned player controller. On awake it creates
 * icons for the controllers already present, then subscribes to the assignment events for later
 * ones. Unassigning a controller destroys its icon and drops the entry from the lookup, and
 * destruction removes both handlers. Each icon receives sizeContent so it can scale its travel
 * along the line.
 */
using System.Collections.Generic;
using ModWobblyLife;
using ModWobblyLife.UI;
using UnityEngine;

public class UIPlayerBasedWobbleRunGameplayProgressLine : ModUIElement
{
    [SerializeField]
    private RectTransform playerContent;

    [SerializeField]
    private RectTransform sizeContent;

    [SerializeField]
    private UIPlayerBasedWobbleRunGameplayProgressLinePlayer playerIconPrefab;

    /// <summary>
    /// Maps each controller to its icon; Dictionary.Add throws if a controller is assigned twice
    /// without being unassigned in between.
    /// </summary>
    private Dictionary<ModPlayerController, UIPlayerBasedWobbleRunGameplayProgressLinePlayer> playerUIDic = new Dictionary<ModPlayerController, UIPlayerBasedWobbleRunGameplayProgressLinePlayer>();

    protected override void ModAwake()
    {
        base.ModAwake();

        if (ModInstance.Instance)
        {
            // Controllers that already exist go through the same handler first, so players
            // assigned before this element woke also get icons.
            ModInstance.Instance.IterateModPlayerControllers(OnAssignedPlayerController);
            ModInstance.Instance.onAssignedPlayerController += OnAssignedPlayerController;
            ModInstance.Instance.onUnassignedPlayerController += OnUnassignedPlayerController;
        }
    }

    protected override void ModOnDestroy()
    {
        base.ModOnDestroy();

        // The handlers are removed only while the mod instance still exists.
        if (ModInstance.InstanceExists)
        {
            ModInstance.Instance.onAssignedPlayerController -= OnAssignedPlayerController;
            ModInstance.Instance.onUnassignedPlayerController -= OnUnassignedPlayerController;
        }
    }

    private void OnAssignedPlayerController(ModPlayerController modPlayerController)
    {
        if (modPlayerController && playerIconPrefab)
        {
            // Add a player icon on the progress line
            UIPlayerBasedWobbleRunGameplayProgressLinePlayer playerUI = Instantiate(playerIconPrefab, playerContent, false);
            if (playerUI)
            {
                // The icon receives the shared size reference and its controller before it is
                // recorded.
                playerUI.Assign(sizeContent, modPlayerController);
                playerUIDic.Add(modPlayerController, playerUI);
            }
        }
    }

    private void OnUnassignedPlayerController(ModPlayerController modPlayerController)
    {
        UIPlayerBasedWobbleRunGameplayProgressLinePlayer playerUI;
        if (playerUIDic.TryGetValue(modPlayerController, out playerUI))
        {
            if (playerUI)
            {
                Destroy(playerUI.gameObject);
            }

            // The entry is removed even when the icon was already destroyed, so the same
            // controller can be added again later.
            playerUIDic.Remove(modPlayerController);
        }
    }
}
