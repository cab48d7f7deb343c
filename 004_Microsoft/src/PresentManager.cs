/*
 * Tracks the presents now in the world and the list of all present GUIDs, and shows each local
 * player which presents they have unlocked. Presents join through Assign, which at once sets their
 * locked or unlocked state for every local player, and leave through Unassign. The serialized GUID
 * strings are parsed once in Awake into Guid values, which GetUnlockedPresentCount matches against
 * a saved unlock list. Minimap visibility is one on/off switch applied to every MinimapIcon under
 * this object.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[UnitySingleton(new[] { UnitySingletonAttribute.Type.Assets, UnitySingletonAttribute.Type.StaticAlwaysExists }, true, "", false, true)]
public class PresentManager : UnitySingleton<PresentManager>
{
    // Serialized total, returned as is by GetAllPresentCount and not derived from the GUID list.
    [SerializeField] private int allPresentsCount;
    [SerializeField] private List<string> presentsGUIDs;
    [SerializeField] private Sprite presentIconSprite;

    private List<Present> presents = new List<Present>();
    // Parsed copy of presentsGUIDs in the same order, used for Guid comparisons.
    private List<Guid> presentsGUIDsData = new List<Guid>(); 
    private bool bShowAllPresentsOnMinimap;

    protected override void Awake()
    {
        base.Awake();

        // Icons start hidden.
        SetShowAllPresentsOnMinimap(false);

        if (presentsGUIDs != null)
        {
            for (int index = 0; index < presentsGUIDs.Count; index++)
            {
                // Guid.Parse throws FormatException on a malformed string, which stops Awake
                // partway through the list.
                presentsGUIDsData.Add(Guid.Parse(presentsGUIDs[index]));
            }
        }
    }

    public void Assign(Present present)
    {
        // The Contains check makes repeat Assign calls for the same present do nothing.
        if (!presents.Contains(present))
        {
            presents.Add(present);

            // Only local players with an unlocker component get a state; each present is told per
            // player, so split-screen players can see different states.
            UnitySingleton<GameInstance>.Instance.IteratePlayerControllers((x) =>
            {
                if (x.IsLocal())
                {
                    PlayerControllerUnlocker playerControllerUnlocker = x.GetPlayerControllerUnlocker();

                    if (playerControllerUnlocker)
                    {
                        if (playerControllerUnlocker.IsPresentUnlocked(present))
                        {
                            present.ClientUnlocked(x);
                        }
                        else
                        {
                            present.ClientLocked(x);
                        }
                    }
                }
            });
        }
    }

    public void Unassign(Present present)
    {
        // After removal, a later Assign of the same present is accepted again.
        presents.RemoveSwapBack(present);
    }

    public void UnlockSavedPresents(PlayerController playerController)
    {
        if (playerController != null && playerController.IsLocal())
        {
            PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();

            if (playerControllerUnlocker)
            {
                // Only unlocks; presents the player has not unlocked keep whatever state they
                // already had.
                foreach (Present present in presents)
                {
                    if (playerControllerUnlocker.IsPresentUnlocked(present))
                    {
                        present.ClientUnlocked(playerController);
                    }
                }
            }
        }
    }

    public void ServerLockAllSpawnedPresents(PlayerController playerController)
    {
        foreach (Present present in presents)
        {
            present.LockPresent(playerController);
        }
    }

    public void SetShowAllPresentsOnMinimap(bool bShow)
    {
        // Passing true includes inactive icons, which is needed because hidden icons are inactive
        // and would otherwise never be found to be shown again.
        MinimapIcon[] minimapIcons = GetComponentsInChildren<MinimapIcon>(true);
        for (int index = 0; index < minimapIcons.Length; index ++)
        {
            MinimapIcon minimapIcon = minimapIcons[index];
            if (minimapIcon)
            {
                minimapIcon.gameObject.SetActive(bShow);
            }
        }

        bShowAllPresentsOnMinimap = bShow;
    }

    public int GetUnlockedPresentCount(List<Guid> unlocked)
    {
        int count = 0;

        if (unlocked != null && presentsGUIDs != null)
        {
            // Each entry of unlocked is checked on its own, so with known GUIDs {A, B, C} and
            // unlocked {A, D, C} the count is 2; a GUID listed twice is counted twice.
            for (int i = 0; i < unlocked.Count; i++)
            {
                if (presentsGUIDsData.Contains(unlocked[i]))
                {
                    count++;
                }
            }
        }

        return count;
    }

    public int GetAllPresentCount()
    {
        return allPresentsCount;
    }

    public bool IsShowingAllPresentsOnMinimap()
    {
        return bShowAllPresentsOnMinimap;
    }

    public string[] GetAllPresentGuids()
    {
        // Returns a copy of the serialized strings, not the parsed Guids.
        return presentsGUIDs.ToArray();
    }
}
