/*
 * Six comparison operators, from Equal at 0 to LessThanEqualTo at 5.
 */
using UnityEngine;

public enum CommonMissionCompareRequirement
{
	Equal,
	NotEqual,
	GreaterThan,
	GreaterThanEqualTo,
	LessThan,
	LessThanEqualTo
}
