/*
 * Flags with one bit per scientist; no member has the value zero.
 */
using System;
using UnityEngine;

[Flags]
public enum FindScientistsType
{
	Scientist_1 = 1,
	Scientist_2 = 2,
	Scientist_3 = 4,
	Scientist_4 = 8
}
