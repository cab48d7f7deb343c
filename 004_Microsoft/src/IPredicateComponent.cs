/*
 * A single boolean condition check through IsTrue.
 */
using UnityEngine;

public interface IPredicateComponent
{
	bool IsTrue();
}
