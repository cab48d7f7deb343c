/*
 * Stages valued from Fine at 100 down to Destroyed at 0.
 */
using UnityEngine;

public enum RoadDestructableStage
{
	Fine = 100,
	MinorDamaged = 75,
	Damaged = 50,
	VeryDamaged = 30,
	Destroyed = 0
}
