/*
 * Turns the objects in activesOnHoliday on or off depending on whether this object's holiday
 * matches the active one. A holiday of None matches every holiday. A scene override holiday wins
 * whenever one is set. Otherwise the state follows ApplyHoliday callers or, before a minimap is
 * built, the world's current holiday.
 */
using UnityEngine;

[DefaultExecutionOrder(-10)]
[ExecuteInEditMode]
[ExecuteAlways]
public class HolidayObject : MonoBehaviour, IHolidayCallback, IMinimapCreatorCallback
{
    [SerializeField]
    private WobblyHoliday holiday;

    //Objects to set on/off depending if the holiday matches.
    [SerializeField]
    private GameObject[] activesOnHoliday;

    /// <summary>
    /// Acts only when a scene override exists. Without one, the objects keep their saved state
    /// until ApplyHoliday or OnPreMinimapCreate runs.
    /// </summary>
    void Awake()
    {
        //Apply overrided holiday if any.
        if (HolidaySceneOverride.GetStaticOverrideHoliday() is WobblyHoliday wobblyHoliday)
        {
            SetActiveOnHoliday(wobblyHoliday == holiday || holiday == WobblyHoliday.None);
        }
    }

    private void SetActiveOnHoliday(bool bActive)
    {
        if (activesOnHoliday != null)
        {
            // Unassigned array slots are skipped, so a partly filled list is allowed.
            foreach (GameObject gameObject in activesOnHoliday)
            {
                if (gameObject)
                {
                    gameObject.SetActive(bActive);
                }
            }
        }
    }

    public void ApplyHoliday(WobblyHoliday currentHoliday)
    {
        SetActiveOnHoliday(holiday == currentHoliday || holiday == WobblyHoliday.None);
    }

    /// <summary>
    /// Re-evaluates just before minimap creation. It reads the scene override first and falls back
    /// to the global current holiday.
    /// </summary>
    public void OnPreMinimapCreate()
    {
        if (HolidaySceneOverride.GetStaticOverrideHoliday() is WobblyHoliday wobblyHoliday)
        {
            SetActiveOnHoliday(wobblyHoliday == holiday || holiday == WobblyHoliday.None);
        }
        else
        {
            SetActiveOnHoliday(WobblyHolidayScriptableObject.GetCurrentHoliday() == holiday || holiday == WobblyHoliday.None);
        }
    }

    public void OnPostMinimapCreate()
    {
        //Nothing at the moment.
    }
}
