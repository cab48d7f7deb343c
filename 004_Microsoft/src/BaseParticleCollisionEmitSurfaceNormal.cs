/*
 * For each collision reported to this object's particle system, emits one particle from a separate
 * sub-emitter at the hit point, facing along the surface normal. Hits count only on masked layers,
 * without IgnoreBaseParticleCollisionEmitSurfaceNormal in the collider's parents, and when fairly
 * head-on.
 */
using UnityEngine;

using System.Collections.Generic;

[DisallowMultipleComponent]
public class BaseParticleCollisionEmitSurfaceNormal : MonoBehaviour
{
	[SerializeField]
	float hitFudge = 1f;

	[SerializeField]
	LayerMask hitMask = int.MaxValue;

	[SerializeField]
	ParticleSystem subEmitter;

	ParticleSystem ps;

	List<ParticleCollisionEvent> collisionEvents = new List<ParticleCollisionEvent>();

	void Start()
	{
		ps = GetComponent<ParticleSystem>();
	}

	void OnParticleCollision(GameObject other)
	{
		// The list is reused across calls; the returned count bounds the loop.
		var numCollisions = ps.GetCollisionEvents(other, collisionEvents);
		for (var intC = 0; intC < numCollisions; intC++)
		{
			var collisionEvent = collisionEvents[intC];
			if ((1 << collisionEvent.colliderComponent.gameObject.layer & hitMask) != 0 && !collisionEvent.colliderComponent.GetComponentInParent<IgnoreBaseParticleCollisionEmitSurfaceNormal>())
			{
				var dir = collisionEvent.velocity.normalized;
				// A dot of at least 0.5 keeps only hits within 60 degrees of head-on, so grazing
				// hits emit nothing.
				if (Vector3.Dot(collisionEvent.normal, -dir) >= .5f)
				{
					ParticleSystem.EmitParams emitParams = new ParticleSystem.EmitParams();
					// Steps back from the surface by a quarter of radiusScale times hitFudge; with
					// both at 1, that is 0.25 units.
					emitParams.position = collisionEvent.intersection - (collisionEvent.normal * (ps.collision.radiusScale * .25f * hitFudge));
					// Turns -forward onto the normal, then spins by a random angle about the
					// normal.
					var rot = Quaternion.AngleAxis(Random.Range(0f, 360f), collisionEvent.normal) * Quaternion.FromToRotation(-Vector3.forward, collisionEvent.normal);
					emitParams.rotation3D = rot.eulerAngles;
					subEmitter.Emit(emitParams, 1);
				}
			}
		}
	}
}
