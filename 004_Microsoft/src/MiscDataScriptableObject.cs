/*
 * Holds a ghost pet prefab reference and the default prompt counter data. GetCounterData prefers
 * data from the override singleton, but only when that data exists and has a sprite. Otherwise it
 * falls back to the default asset, and returns null when neither can supply data.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "MiscData", menuName = "ScriptableObjects/Data/MiscData", order = 1)]
public class MiscDataScriptableObject : ScriptableObject {
    [SerializeField]
    private AssetReference ghostPet;
    [SerializeField]
    private PromptCountersDataScriptableObject promptCountersData;

    /// <summary>
    /// For example, if the override has an entry for this counter but no sprite, the default
    /// asset's entry is returned instead.
    /// </summary>
    public GameplayCounterPromptDisplayData GetCounterData(PromptCounterType promptCounter) {
        if (PromptCountersDataScriptableObjectOverride.Instance) {
            var overrideData = PromptCountersDataScriptableObjectOverride.Instance.GetOverrideCounterData();
            if (overrideData) {
                var data = overrideData.GetCounterData(promptCounter);
                if (null != data) {
                    if (data.sprite) {
                        return data;
                    }
                }
            }
        }

        if (promptCountersData) {
            return promptCountersData.GetCounterData(promptCounter);
        }
        return null;
    }

    public AssetReference GetGhostPet() {
        return ghostPet;
    }
}
