/*
 * Sets the SeenPetShop flag on the active unspeakable-pet mission when the local player enters the
 * shop's interact trigger. Remote players, an unparsable GUID or a mission that is not active
 * leave the flag unchanged.
 */
using System;
using UMod;
using UnityEngine;

[DisallowMultipleComponent]
public class UnspeakablePetMissionPetShop : MonoBehaviour
{
    [SerializeField]
    ActionEnterExitInteract actionInteract;

    [SerializeField]
    [WorldMission]
    private string worldMissionGUIDStr;

    private void Start()
    {
        // The subscription happens once in Start, so actionInteract must already be assigned in
        // the inspector.
        actionInteract.onPlayerEntered += OnPlayerEntered;
    }

    private void OnPlayerEntered(PlayerController controller)
    {
        if (controller.IsLocal())
        {
            if (Guid.TryParse(worldMissionGUIDStr, out Guid missionGUID))
            {
                WorldMissionWobblyIslandUnspeakablePet mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission<WorldMissionWobblyIslandUnspeakablePet>(missionGUID);
                if (mission)
                {
                    mission.Set(MissionUnspeakablePet.SeenPetShop, true);
                }
            }
        }
    }
}
