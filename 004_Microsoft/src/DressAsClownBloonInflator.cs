/*
 * Counts balloons spawned by an inflator while local players are in a trigger. Once the count
 * reaches requiredBloonsCount and the mission is active, it applies a mission variable. Every
 * spawned balloon, counted or not, also asks the kids for applause.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class DressAsClownBloonInflator : MonoBehaviour
{
    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField] private BloonInflator bloonInflator;

    [SerializeField] private int requiredBloonsCount = 1;

    [SerializeField] private MissionCommonVarSetter missionCommonSetter;

    [SerializeField] private DressAsClownKidsRandomTalking kidsRandomTalking;

    /// <summary>
    /// Only spawns with local players present increase this count, and it is never reset. Once the
    /// threshold is reached, each later counted spawn applies the setter again while the mission is
    /// active.
    /// </summary>
    private byte localBloonCount;

    private void Start()
    {
        bloonInflator.onBloonSpawned += OnBloonSpawned;
    }

    private void OnBloonSpawned(BloonInflatorBloon bloon)
    {
        if (characterTrigger && characterTrigger.ContainsLocalPlayers())
        {
            ++localBloonCount;

            if (localBloonCount >= requiredBloonsCount)
            {
                if (missionCommonSetter.IsMissionActive())
                {
                    missionCommonSetter.Apply();
                }
            }
        }

        if (kidsRandomTalking)
        {
            // ServerPlayApplause returns on non-servers, so only the server's call sends anything.
            kidsRandomTalking.ServerPlayApplause();
        }
    }
}
