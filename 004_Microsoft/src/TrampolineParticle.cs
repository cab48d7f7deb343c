/*
 * On each onBounce from the sibling Trampoline, one prefab is picked at random and played through
 * the ParticleManager pool at particleSpawnTransform, which defaults to this object's transform.
 */
using HawkNetworking;
using UnityEngine;

public class TrampolineParticle : HawkNetworkSubBehaviour
{
	[SerializeField]
	private BaseParticle[] randomParticlesPrefabs;

	[SerializeField]
	private Transform particleSpawnTransform;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		GetComponent<Trampoline>().onBounce += OnBounce;
	}

	private void OnBounce()
	{
		if (randomParticlesPrefabs.Length != 0)
		{
			// The int overload of Random.Range excludes the maximum, so index runs from 0 to
			// Length-1; picking a null entry plays nothing.
			int index = Random.Range(0, randomParticlesPrefabs.Length);
			if (!particleSpawnTransform)
			{
				particleSpawnTransform = transform;
			}
			BaseParticle baseParticle = randomParticlesPrefabs[index];
			if (baseParticle)
			{
				UnitySingleton<ParticleManager>.Instance.PopPlayPush(baseParticle, particleSpawnTransform.position, particleSpawnTransform.rotation, 1f, SoundRoom.None);
			}
		}
	}
}
