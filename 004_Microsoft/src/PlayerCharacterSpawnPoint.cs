/*
 * Marks a place where a player character appears, optionally at another transform and optionally
 * ragdolled on arrival. Mod_Convert turns a mod-side spawn point into this component on the same
 * object, copying its ragdoll flag and spawn transform. GetSpawnTransform lazily caches either the
 * override or the object's own transform, and the editor gizmo and subclasses read the spawn
 * position through it.
 */
using HawkNetworking;
using UnityEngine;

public class PlayerCharacterSpawnPoint : MonoBehaviour
{
    public static PlayerCharacterSpawnPoint Mod_Convert(ModWobblyLife.ModPlayerCharacterSpawnPoint modSpawnPoint)
	{
		if (modSpawnPoint)
		{
			PlayerCharacterSpawnPoint spawnPoint = modSpawnPoint.GetComponent<PlayerCharacterSpawnPoint>();
			// Reuses an existing component so converting one mod spawn point repeatedly doesn't
			// stack components.
			if (!spawnPoint)
            {
				spawnPoint = modSpawnPoint.gameObject.AddComponent<PlayerCharacterSpawnPoint>();
			}

			spawnPoint.bRagdoll = modSpawnPoint.IsRagdoll();
			spawnPoint.overrideTransform = modSpawnPoint.GetSpawnTransform();

			return spawnPoint;
		}

		return null;
	}

	[SerializeField]
	private Transform overrideTransform;
	[SerializeField]
	private bool bRagdoll;

	private Transform transform;

	private void OnDrawGizmosSelected()
	{
		// This call fills the cached field first, so the later reads of transform below get the
		// spawn transform rather than null.
		Vector3 pos = GetSpawnTransform().position + Vector3.up * 0.5f;

		Matrix4x4 defaultMatrix = Gizmos.matrix;
		Gizmos.matrix = Matrix4x4.TRS(pos, transform.rotation, Vector3.one);

		Gizmos.color = Color.black;
		Gizmos.DrawWireCube(Vector3.zero, Vector3.one);

		Gizmos.matrix = defaultMatrix;

		Gizmos.color = Color.yellow;

		Vector3 lineVector = transform.forward * 0.3f;
		Gizmos.DrawLine(GetSpawnTransform().position + Vector3.up * 0.5f - lineVector,
			GetSpawnTransform().position + Vector3.up * 0.5f + lineVector);

		Gizmos.DrawLine(GetSpawnTransform().position + Vector3.up * 0.5f + lineVector,
			GetSpawnTransform().position + Vector3.up * 0.5f + Quaternion.AngleAxis(120.0f, transform.up) * lineVector * 0.5f);

		Gizmos.DrawLine(GetSpawnTransform().position + Vector3.up * 0.5f + lineVector,
			GetSpawnTransform().position + Vector3.up * 0.5f + Quaternion.AngleAxis(-120.0f, transform.up) * lineVector * 0.5f);
	}

	public virtual void OnPlayerCharacterSpawned(PlayerCharacter playerCharacter)
	{
		if (playerCharacter)
		{
			if (bRagdoll)
			{
				RagdollController ragdollController = playerCharacter.GetRagdollController();
				if (ragdollController)
				{
					ragdollController.Ragdoll();
				}
			}
		}
	}

	public Transform GetSpawnTransform()
	{
		// The choice is made once; changing overrideTransform after the first call has no effect.
		if (transform == null)
		{
			if (overrideTransform)
			{
				transform = overrideTransform;
			}
			else
			{
				transform = gameObject.transform;
			}
		}

		return transform;
	}
}
