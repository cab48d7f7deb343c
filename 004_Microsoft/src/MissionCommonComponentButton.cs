/*
 * Keeps a touch button enabled and switched on only while its requirements are met, and applies a
 * set of mission variables when it is pressed. The requirement subscription lives between OnEnable
 * and OnDisable, and Check syncs the button right away because the callback only fires on later
 * changes.
 */
using UnityEngine;

public class MissionCommonComponentButton : MonoBehaviour
{
    [SerializeField]
    private TouchButtonSet touchButton;
    [SerializeField]
    private MissionCommonComponentRequirements buttonActiveRequirements;
    [SerializeField]
    private MissionCommonVarSetter[] pressedButtonVars;

    private WorldMissionCommon.OnMissionCommonVariableChanged variableChangedCallback;

    void Awake()
    {
        // Created once in Awake so OnEnable and OnDisable add and remove the same delegate
        // instance.
        variableChangedCallback = OnVariableChangedCallback;
        touchButton.onButtonPressed.AddListener(OnButtonPressed);
    }

    void OnEnable()
    {
        buttonActiveRequirements.SetupVariableChangeCallback(variableChangedCallback, false);
        Check();
    }

    void OnDisable()
    {
        buttonActiveRequirements.UnsetupVariableChangeCallback(variableChangedCallback);
    }

    void OnVariableChangedCallback(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        // Same logic as Check; the arguments of the change are ignored.
        bool bIsOn = buttonActiveRequirements.IsRequirementsMet();
        touchButton.SetButtonLocallyDisabled(!bIsOn);
        touchButton.SetOn(bIsOn, false, false);
    }

    void Check()
    {
        bool bIsOn = buttonActiveRequirements.IsRequirementsMet();
        touchButton.SetButtonLocallyDisabled(!bIsOn);
        touchButton.SetOn(bIsOn, false, false);
    }


    /// <summary>
    /// Requirements are not checked again here, because presses are expected only while the button
    /// is enabled.
    /// </summary>
    void OnButtonPressed()
    {
        if (pressedButtonVars != null)
        {
            for (int i = 0; i < pressedButtonVars.Length; i++)
            {
                pressedButtonVars[i].Apply(true);
            }
        }
    }
}
