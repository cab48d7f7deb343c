/*
 * Keeps or strips a GameObject depending on build defines. Check runs CheckAnd by default, which
 * destroys the whole GameObject when IsDefinesActive rejects GetDefines and otherwise removes only
 * this component. CheckOr keeps the object if any single define is active.
 */
using UnityEngine;

[DisallowMultipleComponent]
public abstract class BaseInBuildIfDefine : MonoBehaviour
{
    public abstract string[] GetDefines();

    public virtual void Check()
    {
        CheckAnd();
    }

    protected virtual void CheckAnd()
    {
        if (!WobblyBuildScriptableObjectEditor.IsDefinesActive(GetDefines()))
        {
            DestroyImmediate(gameObject);
        }
        else
        {
            DestroyImmediate(this);
        }
    }

    protected virtual void CheckOr()
    {
        string[] temps = GetDefines();
        bool bIsActive = false;
        // A null define list counts as no active define, so the GameObject is destroyed.
        if (temps != null)
        {
            for (int i = 0; i < temps.Length; ++i)
            {
                if (WobblyBuildScriptableObjectEditor.IsDefineActive(temps[i]))
                {
                    bIsActive = true;
                    break;
                }
            }
        }

        if (!bIsActive)
        {
            DestroyImmediate(gameObject);
        }
        else
        {
            DestroyImmediate(this);
        }
    }
}
