// Stand-in for the Unity Localization package (LocalizationSettings.InitializationOperation): the tables live in memory, so initialisation is already complete.
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    public partial class LocalizationSettings
    {
        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation
        {
            get
            {
                var operation = new AddressablesOperation { DebugName = "Localization Settings Initialization" };
                operation.Succeed(Instance);
                return new AsyncOperationHandle<LocalizationSettings>(operation);
            }
        }
    }
}
