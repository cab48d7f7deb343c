/*
 * Holds tuning values for a hooked fish. Most are paired minimum and maximum bounds: for its
 * speed, for the time before its speed resets, for how long it sleeps, and for how much pulling
 * puts it to sleep. A single pulling speed completes the set.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "FishDifficultyScriptableObject", menuName = "ScriptableObjects/Job/Fishing/FishDifficultyScriptableObject", order = 1)]

public class FishDifficultyScriptableObject : ScriptableObject
{
    [Tooltip("How fast is fish")]
    public float minSpeed = 2f;
    [Tooltip("How fast is fish")]
    public float maxSpeed = 5f;

    [Tooltip("How long till fish resets speed")]
    public float minResetTime = 4f;
    [Tooltip("How long till fish resets speed")]
    public float maxResetTime = 10f;

    [Tooltip("How long it sleeps for")]
    public float minSleepTime = 1f;
    [Tooltip("How long it sleeps for")]
    public float maxSleepTime = 3f;

    [Tooltip("The amount of time pulling needed to make fish go to sleep")]
    public float minPullSleepTime = 1f;
    [Tooltip("The amount of time pulling needed to make fish go to sleep")]
    public float maxPullSleepTime = 3f;

    [Tooltip("The pulling speed")]
    public float pullingSpeed = 0.05f;
}
