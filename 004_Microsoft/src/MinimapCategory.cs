/*
 * Flags with one bit per minimap category, from 1 up to 64.
 */
using System;
using ModWobblyLife;
using UnityEngine;

[Flags]
public enum MinimapCategory
{
	Player = 1,
	Jobs = 2,
	ActiveJob = 4,
	Shop = 8,
	Gameplay = 16,
	Waypoint = 32,
	Mission = 64
}
