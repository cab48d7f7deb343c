/*
 * Base for components that report a single yes-or-no condition through IsTrue.
 */
using UnityEngine;

public abstract class PredicateComponent : MonoBehaviour, IPredicateComponent
{
    public abstract bool IsTrue();
}
