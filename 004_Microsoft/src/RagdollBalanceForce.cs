/*
 * Named force levels whose values equal their numeric suffixes, from 0 to 60.
 */
using UnityEngine;

public enum RagdollBalanceForce
{
	Force0 = 0,
	Force4 = 4,
	Force7 = 7,
	Force15 = 15,
	Force30 = 30,
	Force60 = 60
}
