/*
 * Interpolation buffer that only fixes the base buffer's parameters: it passes a minimum fill of 3
 * and jitter buffer bounds of 2 and 4 to the base constructor. Its empty, full and perfect hooks
 * defer to the base class.
 */
using System;
using UnityEngine;

[Serializable]
public class DynamicInterpolationBuffer<T> : InterpolationBuffer<T> where T : InterpolationSnap
{
	private const uint DefaultNetMinJitterBuffer = 2;
	private const uint DefaultNetMaxJitterBuffer = 4;
	private const uint MinFill = 3;

	public DynamicInterpolationBuffer(SendSnapshot sendSnapshot, OnSnapshot onSnapshot, uint netMovementSendRateTick) : base(sendSnapshot, onSnapshot, netMovementSendRateTick, MinFill, DefaultNetMinJitterBuffer, DefaultNetMaxJitterBuffer)
	{

	}

	protected override void OnBufferEmpty()
	{
		base.OnBufferEmpty();
	}

	protected override void OnBufferFull()
	{
		base.OnBufferFull();
	}

	protected override void OnBufferPerfect()
	{
		base.OnBufferPerfect();
	}
}
