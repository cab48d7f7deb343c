/// <summary>
/// Inverts the base checks. The whole GameObject is destroyed when IsDefinesActive accepts the
/// defines (CheckAnd) or any single define is active (CheckOr). Otherwise only this component is
/// removed and the object stays. A null define list counts as inactive, so the object survives.
/// </summary>
public abstract class ExcludeInBuildIfDefine : BaseInBuildIfDefine
{
    protected override void CheckAnd()
    {
        // Opposite
        if (!WobblyBuildScriptableObjectEditor.IsDefinesActive(GetDefines()))
        {
            DestroyImmediate(this);
        }
        else
        {
            DestroyImmediate(gameObject);
        }
    }

    protected override void CheckOr()
    {
        // Opposite
        string[] temps = GetDefines();
        bool bIsActive = false;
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
            DestroyImmediate(this);
        }
        else
        {
            DestroyImmediate(gameObject);
        }
    }
}
