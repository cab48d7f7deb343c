/*
 * Applies mission var setters when a local player enters a trigger, but only if all requirements
 * are met. Awake first handles players already inside the trigger and then subscribes to later
 * entries. Each setter is applied only while its own mission is active.
 */
using UnityEngine;

public class MissionCommonComponentArea : MonoBehaviour, IProcessSceneChunkObjects
{
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField]
    private MissionCommonVarSetter varSetter;
    [SerializeField]
    private MissionCommonVarSetter[] varSetters;
    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    void Awake()
    {
        // Loop through all currently overlapping characters.
        var players = characterTrigger.GetOverlappingLocalPlayers();
        // Players already overlapping at Awake raise no enter event, so they are handled here
        // before the subscription.
        foreach (PlayerCharacter ply in players)
        {
            OnLocalPlayerEnter(ply);
        }
        
        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
    }

    void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        // A null requirements array counts as met; any single failing requirement skips every
        // setter.
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (requirements[i].IsRequirementsMet() == false)
                {
                    return;
                }
            }
        }

        // The single setter and the array are checked independently, each against its own mission.
        if (varSetter.IsMissionActive())
        {
            varSetter.Apply(true);
        }

        if (varSetters != null)
        {
            for (int i = 0; i < varSetters.Length; i++)
            {
                if (varSetters[i].IsMissionActive())
                {
                    varSetters[i].Apply(true);
                }
            }
        }
    }
    
    public bool IsProcessSceneChunkObjectAllowed()
    {
        // This prevents teleporting between chunks to disconnet the script from the characterTrigger.
        return false;
    }
}
