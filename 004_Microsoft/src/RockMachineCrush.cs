/*
 * Crush kind, with Rock at 0 and Ghost at 1.
 */
using UnityEngine;

public enum RockMachineCrush
{
	Rock,
	Ghost
}
