/*
 * Serializable data for one applause: a list of dialog lines and animator states that Play fires
 * together. Each animation crossfades to its state with a normalized transition duration of 0.1.
 */
using System;
using UnityEngine;

[Serializable]
public class DressAsClownKidsRandomApplauseAnimationData
{
    [SerializeField] private Animator animator;
    [SerializeField] private string stateName;

    public void Play()
    {
        // An entry with no animator assigned is skipped.
        if (animator != null)
        {
            animator.CrossFade(stateName, 0.1f);
        }
    }
}

[Serializable]
public class DressAsClownKidsRandomApplauseData
{
    [SerializeField] private DressAsClownKidsRandomTalkingData[] talkingDatas;
    [SerializeField] private DressAsClownKidsRandomApplauseAnimationData[] animationDatas;

    public void Play()
    {
        foreach(DressAsClownKidsRandomTalkingData d in talkingDatas)
        {
            d.Play();
        }

        foreach (DressAsClownKidsRandomApplauseAnimationData d in animationDatas)
        {
            d.Play();
        }
    }
}
