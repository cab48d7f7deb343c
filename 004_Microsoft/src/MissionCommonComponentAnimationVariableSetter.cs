/*
 * Applies configured variable setters by variable name. On the first ApplyMissionVariable call,
 * the serialized array is turned into a dictionary, and names that are not found do nothing.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class MissionCommonComponentAnimationVariableSetter : MonoBehaviour
{
    [SerializeField]
    private MissionCommonComponentAnimationVariableSetterData[] variableSetterDatas;

    private Dictionary<string, MissionCommonComponentAnimationVariableSetterData> packagedData;
    private bool bBaked;

    void Bake()
    {
        if (bBaked)
        {
            return;
        }
        
        // Set before the loop, so the dictionary is built at most once, even if the loop throws.
        bBaked = true;
        packagedData = new Dictionary<string, MissionCommonComponentAnimationVariableSetterData>();
        if (variableSetterDatas != null)
        {
            for (int i = 0; i < variableSetterDatas.Length; i++)
            {
                // Dictionary.Add throws on a duplicate variableName, leaving only the entries
                // added before it.
                packagedData.Add(variableSetterDatas[i].variableName, variableSetterDatas[i]);
            }
        }
    }
    
    public void ApplyMissionVariable(string variableName)
    {
        Bake();

        if (packagedData.TryGetValue(variableName, out MissionCommonComponentAnimationVariableSetterData data))
        {
            data.Apply(gameObject);
        }
    }
}
