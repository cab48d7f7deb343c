/*
 * Applies a set of variable setters after a mission loads with saved data, once the loading screen
 * is gone and the requirements hold. Both mission load events and loading-screen-hide events lead
 * to OnMissionLoaded. A load event remembers whether save data was present. A hide event retries a
 * load that arrived while the loading screen was still showing.
 */
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;

public class MissionCommonComponentVariableSetOnLoad : MonoBehaviour
{
    [Header("A component used to set some variables when a mission loads. Note: This only occurs if the mission has some saved data")]
    [SerializeField]
    MissionCommonComponentRequirements requirements;
    [SerializeField]
    MissionCommonVarSetter[] varSetters;

    bool bTriggeredOnce;
    /// <summary>
    /// Sticky flag: once any load carried save data, later calls with null data, such as those from
    /// the loading-screen handler, still proceed.
    /// </summary>
    bool bMissionLoadedWithData;

    void Awake()
    {
        WorldMission worldMission = GetComponentInParent<WorldMission>();
        if (!worldMission)
        {
            Debug.LogError("No WorldMission component next to or in parent of " + name);
            return;
        }

        // GetComponentInParent also checks this GameObject, so the mission may be on the same
        // object or on a parent.
        worldMission.onMissionLoaded += OnMissionLoaded;
    }

    private void OnEnable()
    {
        if (UnitySingleton<UILoadingCanvas>.Instance)
        {
            UnitySingleton<UILoadingCanvas>.GetRawInstance().onLoadingScreenHide += OnLoadingScreenHidden;
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<UILoadingCanvas>.GetRawInstance())
        {
            UnitySingleton<UILoadingCanvas>.GetRawInstance().onLoadingScreenHide -= OnLoadingScreenHidden;
        }
    }

    private void OnLoadingScreenHidden()
    {
        // Retries only while nothing has been applied yet; after a successful pass, the hide event
        // does nothing.
        if (!bTriggeredOnce)
        {
            OnMissionLoaded(null, null);
        }
    }

    private void OnMissionLoaded(WorldMission worldMission, object activeSaveData)
    {
        if (activeSaveData != null)
            bMissionLoadedWithData = true;
        if (!bMissionLoadedWithData)
            return;

        // While loading is still shown, the work is left to OnLoadingScreenHidden, with
        // bTriggeredOnce still false.
        if (UnitySingleton<UILoadingCanvas>.Instance.IsShowingLoading())
            return;

        bTriggeredOnce = true;

        // bTriggeredOnce is set even if the requirements fail here, so the hide handler will not
        // retry.
        if (requirements.IsRequirementsMet())
        {
            foreach (var variableSetter in varSetters)
            {
                variableSetter.Apply(true);
            }
        }
    }
}
