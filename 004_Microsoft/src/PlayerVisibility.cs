/*
 * One bit for each player slot from 0 to 3; All is int.MaxValue, so every lower bit is set.
 */
using UnityEngine;

public enum PlayerVisibility
{
	None = 0,
	Player0 = 1,
	Player1 = 2,
	Player2 = 4,
	Player3 = 8,
	All = 2147483647
}
