using UnityEngine;

/// <summary>
/// The basement's engine room: its job is done once the engine has been placed in the active
/// jelly man basement mission (or that mission is completed).
/// </summary>
public class JellyManBasementEngineRoomSystem : MonoBehaviour
{
    public bool IsCompleted()
    {
        if (!UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            return false;
        }

        WorldMissionWobblyIslandJellyManBasement mission = UnitySingleton<WorldMissionManager>.GetRawInstance().GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
        return mission && (mission.IsCompleted() || mission.HasPlacedEngine());
    }
}
