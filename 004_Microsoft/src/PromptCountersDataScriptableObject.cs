/*
 * Maps each PromptCounterType to the display data set for it in the inspector, with one field per
 * counter type chosen through a switch.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "PromptCountersData", menuName = "ScriptableObjects/Data/PromptCountersData", order = 1)]
public class PromptCountersDataScriptableObject : ScriptableObject
{
    [SerializeField] private GameplayCounterPromptDisplayData presentData;
    [SerializeField] private GameplayCounterPromptDisplayData snowmanData;
    [SerializeField] private GameplayCounterPromptDisplayData toxicWasteBarrelFedData;
    [SerializeField] private GameplayCounterPromptDisplayData candyCanesData;

    public GameplayCounterPromptDisplayData GetCounterData(PromptCounterType promptCounter)
    {
        switch (promptCounter)
        {
            case PromptCounterType.Present:
                return presentData;
            case PromptCounterType.Snowman:
                return snowmanData;
            case PromptCounterType.ToxicWasteBarrelsFed:
                return toxicWasteBarrelFedData;
            case PromptCounterType.CandyCanes:
                return candyCanesData;
        }
        // Any value the switch does not cover gets null, so callers must handle a missing entry.
        return null;
    }
}
