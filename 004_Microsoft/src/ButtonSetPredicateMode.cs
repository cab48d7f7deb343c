/*
 * Three modes, On, Off and Toggle, valued 0, 1 and 2.
 */
using UnityEngine;

public enum ButtonSetPredicateMode
{
	On,
	Off,
	Toggle
}
