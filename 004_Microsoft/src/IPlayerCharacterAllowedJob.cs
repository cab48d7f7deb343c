/*
 * Veto check on a player taking a job, which also exposes its Component.
 */
using UnityEngine;

public interface IPlayerCharacterAllowedJob
{
	bool IsAllowedJob(PlayerController controller, JobDispensorBehaviour jobDispensor, JobMission jobMissionPrefab);

	Component GetComponent();
}
