/*
 * Base for one preset. animationName is the key AnimationParameter looks up, and parameterName is
 * the Animator parameter each subclass's Apply writes.
 */
using System;
using UMod.Interface.Extension;
using UnityEngine;

[Serializable]
public abstract class AnimationParameterData
{
    [SerializeField] protected string animationName;
    [SerializeField] protected string parameterName;

    public abstract void Apply(Animator animator);

    public string GetAnimationName()
    {
        return animationName;
    }
}
