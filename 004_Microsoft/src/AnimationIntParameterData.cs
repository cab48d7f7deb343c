/*
 * Serialized entry whose Apply writes its stored int to the Animator parameter named by
 * parameterName.
 */
using System;
using UMod.Interface.Extension;
using UnityEngine;

[Serializable]
public class AnimationIntParameterData : AnimationParameterData
{
    [SerializeField] private int value;

    public override void Apply(Animator animator)
    {
        animator.SetInteger(parameterName, value);
    }
}
