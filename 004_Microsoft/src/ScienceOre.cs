/*
 * Science ore kinds from Iron at 0 to Uranium at 3, numbered differently from MineOreType.
 */
using UnityEngine;

public enum ScienceOre
{
	Iron,
	Gold,
	Diamond,
	Uranium
}
