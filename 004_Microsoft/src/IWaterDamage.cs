/*
 * Tells whether the water is actual water and supplies a burning damage amount.
 */
using UnityEngine;

public interface IWaterDamage
{
	bool IsActualWater();

	float GetBurningDamage();
}
