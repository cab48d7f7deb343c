/*
 * Applies every var setter for one named variable and reports an error for setters that are not
 * save-locked while a cutscene is playing.
 */
using UnityEngine;
using Object = UnityEngine.Object;

[System.Serializable]
public class MissionCommonComponentAnimationVariableSetterData
{
    public string variableName;
    public MissionCommonVarSetter[] varSetters;

    public void Apply(GameObject gameObject)
    {
        bool bCutscenePlaying = UnitySingleton<WorldMissionManager>.Instance.IsACutscenePlaying();
        
        for (int i = 0; i < varSetters.Length; i++)
        {
            if (varSetters[i].IsSaveLocked() == false)
            {
                if (bCutscenePlaying)
                {
                    // Logged only during a cutscene for setters that are not save-locked; the
                    // setter is still applied below.
                    Debug.LogError($"Variable at index: {i} can cause a softlock as it will save even if the player quits {{GameObject: {gameObject.name} VariableName: {variableName}}}");
                }
            }
            // The flag passed is false while a cutscene plays and true otherwise.
            varSetters[i].Apply(bCutscenePlaying == false);
        }
    }
}
