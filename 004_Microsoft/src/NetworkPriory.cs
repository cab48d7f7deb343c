/*
 * Three priority levels, with High at 0 and Low at 2.
 */
using UnityEngine;

public enum NetworkPriory
{
	High,
	Medium,
	Low
}
