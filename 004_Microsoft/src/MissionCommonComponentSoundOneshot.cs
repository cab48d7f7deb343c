/*
 * Plays a positional sound when a requirement variable changes and the requirements are met,
 * ignoring changes in the first second after the component is enabled.
 */
using FMODUnity;
using UnityEngine;

public class MissionCommonComponentSoundOneshot : MonoBehaviour
{
    [SerializeField, EventRef]
    string sound;
    [SerializeField]
    MissionCommonComponentRequirements requirements;
    [SerializeField]
    Transform overrideTransform;

    float timeSinceEnabled;

    private void OnEnable()
    {
        timeSinceEnabled = Time.time;
        requirements?.SetupVariableChangeCallback(OnCallback, false);
    }

    private void OnDisable()
    {
        requirements?.UnsetupVariableChangeCallback(OnCallback);
    }

    private void OnCallback(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        if (requirements.IsRequirementsMetAndHasRequirements())
        {
            // Example: enabled at 10.0, a change at 10.8 is ignored, while one at 11.2 plays.
            if (Time.time - timeSinceEnabled <= 1.0f)
                return;

            if (string.IsNullOrEmpty(sound) == false)
            {
                if (!overrideTransform)
                {
                    // The fallback is stored in the field, so later calls reuse this object's
                    // transform.
                    overrideTransform = transform;
                }
                RuntimeManager.PlayOneShot(sound, overrideTransform.position);
            }
        }
    }
}
