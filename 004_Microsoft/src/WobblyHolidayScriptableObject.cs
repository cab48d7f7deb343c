/*
 * Exposes the configured holiday through a static getter that loads the asset from Resources on
 * demand and caches it.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "WobblyHolidayData", menuName = "ScriptableObjects/Data/WobblyHolidayData", order = 1)]
public class WobblyHolidayScriptableObject : ScriptableObject
{
    [Header("Note: When turning off hoilday use Normal")]
    [SerializeField] private WobblyHoliday currentHoliday = WobblyHoliday.Normal;

    private static string PATH = "ScriptableObject/Data/WobblyHolidayData";

    private static WobblyHolidayScriptableObject instance;
    public static WobblyHoliday GetCurrentHoliday()
    {
        // While the asset is missing, the load is retried on every call.
        if (!instance)
        {
            instance = Resources.Load<WobblyHolidayScriptableObject>(PATH);
        }

        WobblyHoliday holiday;
        if (instance)
        {
            holiday = instance.currentHoliday;
        }
        else
        {
            // A missing asset logs an error and falls back to Normal.
            Debug.LogError(nameof(WobblyHolidayScriptableObject) + " cannot be found at path: " + PATH);
            holiday = WobblyHoliday.Normal;
        }

        // None is folded into Normal, so this method never returns None.
        if(holiday == WobblyHoliday.None)
        {
            holiday = WobblyHoliday.Normal;
        }

        return holiday;
    }
}
