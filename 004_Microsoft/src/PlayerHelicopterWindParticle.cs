using HawkNetworking;
using System.Collections;
using UnityEngine;

/// <summary>
/// Controller PlayerHelicopterMovement used to show falling wind particles rain-like
/// </summary>
public class PlayerHelicopterWindParticle : MonoBehaviour, IPlayerVehicleEnableChanged
{
    #region Serialized Fields

    /// <summary>
    /// The wind particle prefab
    /// </summary>
    [SerializeField]
	private BaseParticle windParticlePrefab;

    #endregion

    #region Private Fields

    /// <summary>
    /// Max distance to check for ground
    /// </summary>
    private const float MaxGroundDistance = 50f;

	/// <summary>
	/// Physics mask used to match ground
	/// </summary>
	private static int GroundMask;

	/// <summary>
	/// The current wind particle instance
	/// </summary>
	private BaseParticle windParticleInstance;

	private Coroutine windUpdateCoroutine;

	#endregion

	#region Main Methods

	private void OnDisable()
	{
		// Stop and destroy any current wind particle
		if (windParticleInstance != null)
		{
			windParticleInstance.Stop();
			// When the particle manager is gone the instance is only stopped and the reference
			// kept.
			if (UnitySingleton<ParticleManager>.InstanceExists)
			{
				UnitySingleton<ParticleManager>.GetRawInstance().Push(windParticlePrefab, windParticleInstance);
				windParticleInstance = null;
			}
		}
	}

	/// <summary>
	/// Called when this vehicle gets enabled or disabled
	/// </summary>
	public void OnVehicleEnabledChanged(bool bVehicleEnabled)
	{
		// Only create and update instance when the vehicle is enabled
		if (bVehicleEnabled)
		{
			// The mask is static and filled on first enable; a zero value means it has not been
			// looked up yet.
			if (GroundMask == 0)
			{
				GroundMask = LayerMask.GetMask("Terrain", "World", "WorldLarge", "Building");
			}

			// Create the wind particle instance
			if (!windParticleInstance)
			{
				// Pooled instances must go back to the manager with the same prefab key they were
				// popped with.
				windParticleInstance = UnitySingleton<ParticleManager>.Instance.Pop(windParticlePrefab, SoundRoom.None);
			}

			if (windUpdateCoroutine == null)
			{
				windUpdateCoroutine = StartCoroutine(WindParticleUpdate());
			}

			return;
		}

		// Stop and destroy any current wind particle
		if (windParticleInstance)
		{
			windParticleInstance.Stop();
			if (UnitySingleton<ParticleManager>.InstanceExists)
			{
				UnitySingleton<ParticleManager>.GetRawInstance().Push(windParticlePrefab, windParticleInstance);
				windParticleInstance = null;
			}
		}

		if (windUpdateCoroutine != null)
		{
			StopCoroutine(windUpdateCoroutine);
			windUpdateCoroutine = null;
		}
	}

	/// <summary>
	/// Updates the visual wind particle collider depending on where the ground is currently
	/// </summary>
	/// <returns></returns>
	private IEnumerator WindParticleUpdate()
	{
		WaitForFixedUpdate waitFixedUpdate = new WaitForFixedUpdate();
		while (true)
		{
			yield return waitFixedUpdate;

			// The ray starts 0.2 above the pivot so ground touching the helicopter still gets hit,
			// and it follows the helicopter's own down axis, so tilting moves the effect.
			if (Physics.Raycast(transform.position + (Vector3.up * 0.2f), -transform.up, out RaycastHit hit, MaxGroundDistance, GroundMask, QueryTriggerInteraction.Ignore))
			{
				Quaternion hitRot = Quaternion.LookRotation(hit.normal, Vector3.up);
				// Turns the effect's forward axis onto the surface so it spreads along the ground.
				hitRot *= Quaternion.AngleAxis(90f, Vector3.right);
				windParticleInstance.transform.SetPositionAndRotation(hit.point, hitRot);
				windParticleInstance.Play();
			}
			else
			{
				windParticleInstance.Stop();
            }
		}
    }

	#endregion
}
