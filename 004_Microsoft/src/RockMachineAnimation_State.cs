/*
 * Two animation directions, with ToProcessing at 0 and FromProcessing at 1.
 */
using UnityEngine;

public enum RockMachineAnimation_State
{
	ToProcessing,
	FromProcessing
}
