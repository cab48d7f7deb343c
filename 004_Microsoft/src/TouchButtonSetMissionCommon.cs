/*
 * Gates a TouchButtonSet on mission requirements. The button is locally disabled and off unless
 * every requirement is met, and it is re-checked whenever a watched mission variable changes. Each
 * press applies every configured variable setter.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class TouchButtonSetMissionCommon : HawkNetworkSubBehaviour
{
    [SerializeField]
    TouchButtonSet buttonSet;
    [SerializeField]
    MissionCommonComponentRequirement[] buttonOnRequirements;
    [SerializeField]
    MissionCommonVarSetter[] buttonPressedVarSetters;
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Starts disabled and off before the first Check, so the button is never briefly usable
        // before the requirements are known.
        buttonSet.SetButtonLocallyDisabled(true);
        buttonSet.SetOn(false, false, false);

        buttonSet.onButtonPressed.AddListener(OnButtonPressed);

        Check();
    }
    private void OnEnable()
    {
        if (buttonOnRequirements != null)
        {
            for (int i = 0; i < buttonOnRequirements.Length; i++)
            {
                // OnEnable can run before NetworkStart. Check relies only on serialized
                // references, so it is valid at that point.
                buttonOnRequirements[i].SetupVariableChangeCallback(OnVariableChanged, true);
            }
        }
        Check();
    }
    private void OnDisable()
    {
        if (buttonOnRequirements != null)
        {
            for (int i = 0; i < buttonOnRequirements.Length; i++)
            {
                buttonOnRequirements[i].UnsetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }
    void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        Check();
    }
    void Check()
    {
        // With no requirements the result is true, so the button is enabled.
        bool bOff = !IsRequirementsMet();

        buttonSet.SetButtonLocallyDisabled(bOff);
        buttonSet.SetOn(!bOff, false, false);
    }
    void OnButtonPressed()
    {
        if (buttonPressedVarSetters != null)
        {
            for (int i = 0; i < buttonPressedVarSetters.Length; i++)
            {
                // Setters run in array order.
                buttonPressedVarSetters[i].Apply(true);
            }
        }
    }
    bool IsRequirementsMet()
    {
        if (buttonOnRequirements != null)
        {
            for (int i = 0; i < buttonOnRequirements.Length; i++)
            {
                if (!buttonOnRequirements[i].IsRequirementsMet())
                {
                    // Stops at the first unmet requirement.
                    return false;
                }
            }
        }

        return true;
    }
}
