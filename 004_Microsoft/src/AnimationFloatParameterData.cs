/*
 * Serialized entry whose Apply writes its stored float to the Animator parameter named by
 * parameterName.
 */
using System;
using UMod.Interface.Extension;
using UnityEngine;

[Serializable]
public class AnimationFloatParameterData : AnimationParameterData
{
    [SerializeField] private float value;
    
    public override void Apply(Animator animator)
    {
        animator.SetFloat(parameterName, value);
    }
}
