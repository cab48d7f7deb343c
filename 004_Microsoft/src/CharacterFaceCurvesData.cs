/*
 * Stores one blink animation curve and samples it at a given time, so blink timing is tuned in the
 * asset rather than in code.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "CharacterFaceCurvesData", menuName = "ScriptableObjects/Data/CharacterFaceCurvesData", order = 1)]
public class CharacterFaceCurvesData : ScriptableObject
{
    [SerializeField]
    private AnimationCurve blinkCurve;

    public float Envaulate_Blink(float time) {
        return blinkCurve.Evaluate(time);
    }
}
