/*
 * Shows a whiteboard tick for each UFO part the build mission has collected. It reads the
 * mission's collected bit mask when the mission starts and again on every mask change. If the
 * mission is already running or completed at Start, it applies the state at once.
 */
using System;
using UnityEngine;

[Serializable]
public class UFOPartsWhiteboardData {
	public GameObject tickGameObject;
	public MissionBuildUFOPart ufoPart;
}
public class MountainBaseUFOPartsWhiteboard : MonoBehaviour {
	[SerializeField] private UFOPartsWhiteboardData[] whiteboardDatas;
	[SerializeField,WorldMission] private string ufoMissionGUIDStr;

	private WorldMissionWobblyIslandBuildUFO buildUFOMission;
	private Guid missionGUID;

	private void Start() {
		// Guid.Parse throws on a malformed string, so the serialized mission GUID must be valid.
		missionGUID = Guid.Parse(ufoMissionGUIDStr);
		if (UnitySingleton<WorldMissionManager>.Instance) {
			UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(missionGUID, OnMissionStarted);

			WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID);
			if (activeMission) {
				OnMissionStarted(activeMission);
			}
			else if(UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID)){
				// For a completed mission, int.MaxValue sets every bit below the sign bit, so each
				// part flag in that range tests as collected.
				OnUFOPartsFoundUpdated((MissionBuildUFOPart)int.MaxValue);
			}
		}
	}

	private void OnDestroy() {
		if (UnitySingleton<WorldMissionManager>.InstanceExists) {
			UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(missionGUID, OnMissionStarted);
		}

		if (buildUFOMission) {
			buildUFOMission.onCollectedMaskUpdated -= OnMissionCollectedMaskUpdated;
		}
	}

	private void OnMissionStarted(WorldMission mission) {
		buildUFOMission = mission as WorldMissionWobblyIslandBuildUFO;
		if (buildUFOMission) {
			buildUFOMission.onCollectedMaskUpdated += OnMissionCollectedMaskUpdated;
			OnUFOPartsFoundUpdated(buildUFOMission.GetCollectedMask());
		}
	}

	private void OnMissionCollectedMaskUpdated(MissionBuildUFOPart mask) {
		if (buildUFOMission) {
			OnUFOPartsFoundUpdated(buildUFOMission.GetCollectedMask());
		}
	}

	private void OnUFOPartsFoundUpdated(MissionBuildUFOPart mask) {
		for (int i = 0; i < whiteboardDatas.Length; i++) {
			// Each tick is active exactly when its entry's part flag shares a bit with the mask;
			// otherwise it is switched off.
			whiteboardDatas[i].tickGameObject.SetActive((whiteboardDatas[i].ufoPart & mask) != 0);
		}
	}
}
