/*
 * Holds one animation curve in an asset and offers it both as the curve and as a value sampled at
 * a given time.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "Curve", menuName = "ScriptableObjects/Data/Curve", order = 1)]
public class CurveScriptableObject : ScriptableObject {
    [SerializeField]
    private AnimationCurve animationCurve;

    public float Evaluate(float time) {
        return animationCurve.Evaluate(time);
    }

    public AnimationCurve GetAnimationCurve() {
        return animationCurve;
    }
}
