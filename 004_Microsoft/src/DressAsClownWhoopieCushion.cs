/*
 * When the whoopie cushion deflates, it asks the kids to applaud and sets the mission variable to
 * true, but only while a local player is inside the trigger and the mission is active.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class DressAsClownWhoopieCushion : MonoBehaviour
{
    [SerializeField]
    WobblyPlayerCharacterTrigger characterTrigger = null;

    [SerializeField]
    WhoopieCushion whoopieCushion = null;
    [SerializeField]
    MissionCommonVarSetter missionCommonSetter = null;

    [SerializeField]
    DressAsClownKidsRandomTalking kidsRandomTalking = null;

    void Start()
    {
        whoopieCushion.onDeflated += OnDeflated;
    }

    void OnDeflated()
    {
        // A missing trigger means the mission variable is never set, though the applause below
        // still plays.
        if (characterTrigger && characterTrigger.ContainsLocalPlayers() && missionCommonSetter.IsMissionActive())
        {
            missionCommonSetter.Apply(true);
        }

        if (kidsRandomTalking)
        {
            kidsRandomTalking.ServerPlayApplause();
        }
    }
}
