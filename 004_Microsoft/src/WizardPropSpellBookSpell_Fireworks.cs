/*
 * Animation-event hook that plays one randomly chosen firework particle at a spawn transform.
 */
using UnityEngine;

public class WizardPropSpellBookSpell_Fireworks : WizardPropSpellBookSpell
{
	[SerializeField]
	private BaseParticle[] fireworkPrefabs;

	[SerializeField]
	private Transform fxSpawnTransform;

	public void AnimationEvent_ShootFirework()
	{
		if (fireworkPrefabs == null || fireworkPrefabs.Length == 0)
		{
			return;
		}
		// The integer Range excludes its upper bound, so with 3 prefabs the index is 0, 1 or 2.
		int fireworkIndex = UnityEngine.Random.Range(0, fireworkPrefabs.Length);
		if (!fxSpawnTransform)
		{
			// Falls back to this transform and keeps it for later calls.
			fxSpawnTransform = transform;
		}
		BaseParticle baseParticle = fireworkPrefabs[fireworkIndex];
		if (baseParticle)
		{
			UnitySingleton<ParticleManager>.Instance.PopPlayPush(baseParticle, fxSpawnTransform.position, fxSpawnTransform.rotation, 1f, SoundRoom.None);
		}
	}
}
