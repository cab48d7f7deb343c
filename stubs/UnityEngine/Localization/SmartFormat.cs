// Stand-in for the Unity Localization package (UnityEngine.Localization.SmartFormat.Core.Settings, .PersistentVariables): the types of these namespaces that the project imports.
namespace UnityEngine.Localization.SmartFormat.Core.Settings
{
    public enum ErrorAction
    {
        ThrowError,
        OutputErrorInResult,
        Ignore,
        MaintainTokens
    }
}

namespace UnityEngine.Localization.SmartFormat.PersistentVariables
{
    public interface IVariable
    {
    }
}
