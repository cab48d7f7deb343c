using UnityEngine;

/// <summary>
/// Predicate that is true while the assigned character face shows the configured face state.
/// </summary>
public class PredicateFaceExpression : PredicateComponent
{
    [SerializeField]
    private CharacterFaceState faceStateForTrue;

    [SerializeField]
    private CharacterFace characterFace;

    public override bool IsTrue()
    {
        return (characterFace.GetFaceExpression() == faceStateForTrue);
    }
}
