/*
 * Job permission check that refuses every job, whatever controller, dispenser or mission is asked
 * about.
 */
using UnityEngine;

public class PlayerCharacterStopAllowedJob : MonoBehaviour, IPlayerCharacterAllowedJob
{
    public bool IsAllowedJob(PlayerController controller, JobDispensorBehaviour jobDispensor, JobMission jobMissionPrefab)
    {
        return false;
    }

    public Component GetComponent() => this;
}
