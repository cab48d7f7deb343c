/*
 * Applies preset Animator parameter values keyed by an animation name. The three serialized arrays
 * are merged into one lookup on first use, and ApplyParameter writes the matching entry's value to
 * the Animator on this GameObject.
 */
using System.Collections.Generic;
using UMod.Interface.Extension;
using UnityEngine;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class AnimationParameter : MonoBehaviour
{
    [SerializeField] private AnimationIntParameterData[] intParameterDatas;
    [SerializeField] private AnimationBoolParameterData[] boolParameterDatas;
    [SerializeField] private AnimationFloatParameterData[] floatParameterDatas;

    private Dictionary<string, AnimationParameterData> bakedParameters;
    private Animator animator;

    private void Bake()
    {
        if (bakedParameters != null)
        {
            return;
        }

        animator = GetComponent<Animator>();
        
        // Capacity covers every entry: for example, 2 int, 1 bool and 3 float entries give 6.
        int count = intParameterDatas.Length + boolParameterDatas.Length + floatParameterDatas.Length;
        bakedParameters = new Dictionary<string, AnimationParameterData>(count);
        
        Bake_Internal(intParameterDatas);
        Bake_Internal(boolParameterDatas);
        Bake_Internal(floatParameterDatas);
    }

    private void Bake_Internal(AnimationParameterData[] parameterDatas)
    {
        for (int i = 0; i < parameterDatas.Length; i++)
        {
            // Dictionary.Add throws on a repeated animation name, including across the int, bool
            // and float arrays, so each name may appear only once overall.
            bakedParameters.Add(parameterDatas[i].GetAnimationName(), parameterDatas[i]);
        }
    }

    public void ApplyParameter(string animationName)
    {
        Bake();

        // An unknown animation name does nothing.
        if (bakedParameters.TryGetValue(animationName, out AnimationParameterData parameterData))
        {
            parameterData.Apply(animator);
        }
    }
}
