/*
 * Hooks the piñata's hit and broken events: every hit and every break asks the kids to applaud,
 * and a break also sets the mission variable to true when a local player is in the room and the
 * mission is active. A local player entering the room after the piñata has broken runs the same
 * break check again.
 */
using UnityEngine;

public class DressAsClownPinata : MonoBehaviour
{
    [SerializeField]
    WobblyPlayerCharacterTrigger characterTrigger = null;

    [SerializeField]
    Pinata pinata = null;
    [SerializeField]
    MissionCommonVarSetter varSetter = null;


    [SerializeField]
    DressAsClownKidsRandomTalking kidsRandomTalking = null;

    void Start()
    {
        pinata.onBroken += OnBroken;
        pinata.onHit += OnHit;
        // If the piñata was already broken before these handlers were attached, its event will not
        // fire again, so the break check runs at once.
        if (pinata.IsBroken())
        {
            OnBroken(pinata);
        }

        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
    }

    void OnHit(Pinata obj)
    {
        if(kidsRandomTalking)
        {
            kidsRandomTalking.ServerPlayApplause();
        }
    }

    void OnBroken(Pinata pinata)
    {
        if (characterTrigger.ContainsLocalPlayers() && varSetter.IsMissionActive())
        {
            varSetter.Apply(true);
        }

        if (kidsRandomTalking)
        {
            kidsRandomTalking.ServerPlayApplause();
        }
    }

    void OnLocalPlayerEnter(PlayerCharacter character)
    {
        if (pinata && pinata.IsBroken())
        {
            OnBroken(pinata);
        }
    }
}
