/*
 * Serialized entry whose Apply writes its stored bool to the Animator parameter named by
 * parameterName.
 */
using System;
using UMod.Interface.Extension;
using UnityEngine;

[Serializable]
public class AnimationBoolParameterData : AnimationParameterData
{
    [SerializeField] private bool value;

    public override void Apply(Animator animator)
    {
        animator.SetBool(parameterName, value);
    }
}
