/*
 * Serializable holder for a single integer job pay amount.
 */
using System;

[Serializable]
public struct JobInfo
{
	public int jobPayAmount;
}
