/*
 * Shows the observatory mission's progress on a screen by swapping its mesh. The mesh assigned at
 * start is the off image, foundCoordsMesh appears once the correct codes are entered, and
 * completedMesh appears when the mission completes. NetworkStart registers for the mission's start
 * and also checks its current state, covering a mission that is already running or finished. Once
 * started, the mission's update and completion events drive the screen until OnDestroy
 * unsubscribes.
 */
using HawkNetworking;
using UnityEngine;

public class ObservatoryCoordsTV : HawkNetworkBehaviour
{
    [SerializeField]
    MeshFilter screenRendererFilter;
    [SerializeField]
    Mesh foundCoordsMesh;
    [SerializeField]
    Mesh completedMesh;

    [SerializeField]
    [WorldMission]
    string missionGUIDStr;

    Mesh offMesh;

    WorldMissionWobblyIslandObservatory observatoryMission;

    System.Guid missionGUID;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        System.Guid.TryParse(missionGUIDStr, out missionGUID);

        if(screenRendererFilter)
        {
            // Keeps the mesh set in the scene so OnMissionUpdated can restore it.
            offMesh = screenRendererFilter.sharedMesh;
        }

        UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(missionGUID, OnMissionStarted);

        // just incase it runs in the middle
        if (!UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
        {
            var mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID);
            if (mission)
            {
                // The mission is already running, so the start callback would not fire; it is
                // subscribed to here instead.
                OnMissionStarted(mission);
                return;
            }
        }
        else
        {
            // The arguments are ignored by the handler, so null is passed.
            OnMissionCompleted(null, true);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(missionGUID, OnMissionStarted);
        if(observatoryMission)
        {
            observatoryMission.onUpdated -= OnMissionUpdated;
            observatoryMission.onMissionCompleted -= OnMissionCompleted;
        }
    }

    void OnMissionStarted(WorldMission worldMission)
    {
        // Missions of any other type cast to null and are ignored.
        observatoryMission = worldMission as WorldMissionWobblyIslandObservatory;
        if(observatoryMission)
        {
            observatoryMission.onUpdated += OnMissionUpdated;
            observatoryMission.onMissionCompleted += OnMissionCompleted;

            // Applies the mission's current state straight away rather than waiting for its next
            // update.
            OnMissionUpdated(observatoryMission);
        }
    }

    private void OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted)
    {
        if(screenRendererFilter)
        {
            screenRendererFilter.sharedMesh = completedMesh;
        }
    }

    void OnMissionUpdated(WorldMissionWobblyIslandObservatory mission)
    {
        // Correct codes take priority; otherwise the screen reverts to the off mesh.
        if(mission.HasDoneCorrectCodes())
        {
            // found codes
            OnFoundCoords();
            return;
        }

        if(screenRendererFilter)
        {
            screenRendererFilter.sharedMesh = offMesh;
        }
    }

    void OnFoundCoords()
    {
        if(screenRendererFilter)
        {
            screenRendererFilter.sharedMesh = foundCoordsMesh;
        }
    }
}
