/*
 * Include-if-define component whose define list is set per instance in the inspector.
 */
using UnityEngine;

public class IncludeInBuildIfDefineKey : IncludeInBuildIfDefine
{
    [SerializeField] string[] defines = default;

    public override string[] GetDefines()
    {
        return defines;
    }
}
