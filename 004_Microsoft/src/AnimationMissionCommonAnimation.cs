/*
 * Maps inspector-set string keys to MissionCommonComponentAnimation entries and plays the matching
 * entry on request. The lookup dictionary is built lazily on the first play and reused for every
 * later call.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
class AnimationMissionCommonAnimationData
{
    [SerializeField]
    private string key;
    [SerializeField]
    private MissionCommonComponentAnimation componentAnimation;

    public void Play()
    {
        if (componentAnimation)
        {
            componentAnimation.PlayState();
        }
    }

    internal string GetKey()
    {
        return key;
    }
}

[DisallowMultipleComponent]
public class AnimationMissionCommonAnimation : MonoBehaviour
{
    [SerializeField]
    private AnimationMissionCommonAnimationData[] animationMissions;
    private Dictionary<string, AnimationMissionCommonAnimationData> animationMissionsDic;

    private void Bake()
    {
        // Built only once, so later changes to the array are not seen. Duplicate keys make
        // Dictionary.Add throw.
        if (animationMissionsDic != null) return;

        animationMissionsDic = new Dictionary<string, AnimationMissionCommonAnimationData>(animationMissions.Length);
        foreach (var animationMission in animationMissions)
        {
            animationMissionsDic.Add(animationMission.GetKey(), animationMission);
        }
    }

    public void PlayMissionAnimation(string key)
    {
        Bake();
        // A key with no entry is ignored and nothing plays.
        if (animationMissionsDic.TryGetValue(key, out var result))
        {
            result.Play();
        }
    }
}
