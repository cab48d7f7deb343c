/*
 * Ore kinds, with None at 0 followed by Gold through Ghost at 1 to 5.
 */
using UnityEngine;

public enum MineOreType
{
	None,
	Gold,
	Diamond,
	Uranium,
	Iron,
	Ghost
}
