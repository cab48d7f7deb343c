/*
 * Four vegetable kinds, from Bean at 0 through Corn at 3.
 */
using UnityEngine;

public enum ScienceVegitable
{
	Bean,
	Cauliflower,
	Tomato,
	Corn
}
