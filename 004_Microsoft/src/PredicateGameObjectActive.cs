/*
 * True when the object's activeInHierarchy matches bTrueWhenObjectIsActive, so clearing the flag
 * inverts the test.
 */
using UnityEngine;

public class PredicateGameObjectActive : PredicateComponent
{
    [SerializeField]
    private GameObject objectToCheck;

    [SerializeField]
    private bool bTrueWhenObjectIsActive = true;

    public override bool IsTrue()
    {
        return objectToCheck.activeInHierarchy == bTrueWhenObjectIsActive;
    }
}
