using UnityEngine;

[DisallowMultipleComponent]
[ExecuteInEditMode]
[ExecuteAlways]
public class HolidaySceneOverride : MonoBehaviour
{
    //The holiday that overrides the world set holiday for this scene,
    //Works for holiday voice lines and such.
    [Header("Note: When not using a holiday use Normal")]
    [SerializeField]
    private WobblyHoliday overrideHoliday;

    //Static holiday so we don't rely on the object, make sure that a system calls Get after change so we have the right info.
    private static WobblyHoliday? OverrideHoliday;
    /// <summary>
    /// Null means no HolidaySceneOverride is awake in the loaded scenes.
    /// </summary>
    public static WobblyHoliday? GetStaticOverrideHoliday() { return OverrideHoliday; }

    //Set this holidat to the static so it can be reference from outside.
    void Awake()
    {
        // Only one override can be held at a time; a second one logs an error and the last to wake
        // wins.
        if (OverrideHoliday != null)
        {
            Debug.LogError("Override Holiday has already been set, do you have more then 1 HolidaySceneOverride this could cause issues");
        }

        OverrideHoliday = overrideHoliday;
    }

    /// <summary>
    /// Clears the static even if another override set it later, so destroying any instance removes
    /// the override.
    /// </summary>
    void OnDestroy()
    {
        //Wipe Holiday from Static
        OverrideHoliday = null;
    }

    //Get Holiday from the object rather then static so multiple don't override each other.
    public WobblyHoliday GetOverrideHoliday()
    {
        return overrideHoliday;
    }
}
