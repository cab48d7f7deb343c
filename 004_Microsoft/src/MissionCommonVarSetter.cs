/*
 * Describes one change to a mission variable and applies it on demand. Apply switches on
 * setterType to set a constant, increment, decrement, or copy another variable's current value,
 * passing bSave through; None does nothing. The stop-saving methods forward the handle to the
 * target variable's mission unless the type is None.
 */
using System;
using UnityEngine;
[Serializable]
public class MissionCommonVarSetter
{
    public enum MissionCommonVarSetterType
    {
        None,
        Set,
        Increment,
        Decrement,
        SetToVariable
    }
    
    [SerializeField] private MissionCommonVar variable;
    [SerializeField] private MissionCommonVarSetterType setterType;
    /// <summary>
    /// Used only by the Set case.
    /// </summary>
    [SerializeField] private int setValue;
    /// <summary>
    /// Read only by the SetToVariable case.
    /// </summary>
    [SerializeField] private MissionCommonVar setToVariable;

    public void Apply(bool bSave = true)
    {
        switch (setterType)
        {
            case MissionCommonVarSetterType.None:
                return;
            case MissionCommonVarSetterType.Set:
                variable.SetVariable(setValue, bSave);
                return;
            case MissionCommonVarSetterType.Increment:
                variable.IncrementValue(bSave);
                return;
            case MissionCommonVarSetterType.Decrement:
                variable.DecrementValue(bSave);
                return;
            case MissionCommonVarSetterType.SetToVariable:
                // The source is read through GetVariable, so a completed source mission with no
                // instance copies int.MaxValue.
                variable.SetVariable(setToVariable.GetVariable(), bSave); 
                return;
        }
    }

    public void AddStopSavingVar(UnityEngine.Object handle)
    {
        // A None setter never writes its variable, so it registers no handle either.
        if (setterType != MissionCommonVarSetterType.None) 
        {
            variable.AddStopSavingVar(handle); 
        }
    }

    public void RemoveStopSavingVar(UnityEngine.Object handle)
    {
        if (setterType != MissionCommonVarSetterType.None)
        {
            variable.RemoveStopSavingVar(handle); 
        }
    }

    public bool IsMissionActive()
    {
        return variable.IsMissionActive();
    }

    public bool IsSaveLocked()
    {
        return variable.IsSaveLocked();
    }
}
