/*
 * Liquid colors Red, Purple and Orange, valued 0 to 2.
 */
using UnityEngine;

public enum ScienceLiquid
{
	Red,
	Purple,
	Orange
}
