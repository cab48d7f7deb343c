/*
 * Feeds the vehicle's current speed into the Animator's Speed float every frame while the vehicle
 * is enabled, and sets it to 0 when the vehicle is disabled. Each enable change stops the previous
 * coroutine before it starts a new one.
 */
using System;
using System.Collections;
using HawkNetworking;
using UnityEngine;

public class PlayerVehicleRoadSpeedSpoiler : HawkNetworkSubBehaviour
{
	[SerializeField]
	private Animator animator;

	private PlayerVehicleRoadMovement movement;

	/// <summary>
	/// Hashed once and shared by every instance, which avoids string lookups in SetFloat.
	/// </summary>
	private static int Animator_Speed = Animator.StringToHash("Speed");

	private Coroutine updateAnimatorCoroutine;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		PlayerVehicle playerVehicle = GetComponent<PlayerVehicle>();
		// Applies the current state right away, then subscribes so that later changes go through
		// the same path.
		this.OnVehicleEnabledChanged(playerVehicle.IsVehicleEnabled());
		playerVehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
	}

	private void OnVehicleEnabledChanged(bool bVehicleEnabled)
	{
		// Any running loop is stopped first, so enabling twice never leaves two coroutines writing
		// the same parameter.
		Coroutine coroutine = this.updateAnimatorCoroutine;
		if (coroutine != null)
		{
			this.StopCoroutine(coroutine);
		}
		if (bVehicleEnabled)
		{
			this.updateAnimatorCoroutine = this.StartCoroutine(this.UpdateAnimator());
			return;
		}
		this.animator.SetFloat(PlayerVehicleRoadSpeedSpoiler.Animator_Speed, 0f);
	}

	private IEnumerator UpdateAnimator()
	{
		if (!this.movement)
		{
			this.movement = GetComponent<PlayerVehicleRoadMovement>();
		}
		for (;;)
		{
			// The loop yields before reading, so the first write happens one frame after enabling.
			yield return null;
			float currentSpeed = this.movement.GetCurrentSpeed();
			this.animator.SetFloat(PlayerVehicleRoadSpeedSpoiler.Animator_Speed, currentSpeed);
		}
	}
}
