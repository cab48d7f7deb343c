/*
 * Animation-event hook that spawns amountOfRabbits networked prefabs at this object. Each is
 * picked at random; pets are sent toward this object, and every spawn vanishes after 15 to 25
 * seconds.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class WizardPropSpellBookSpell_Rabbits : WizardPropSpellBookSpell
{
	[SerializeField]
	private AssetReference[] petPrefabs;

	[SerializeField]
	private int amountOfRabbits = 10;

	private void AnimationEvent_SpawnRabbits()
	{
		for (int i = 0; i < amountOfRabbits; i++)
		{
			// The upper bound is exclusive, so every prefab slot can be picked.
			int prefabIndex = UnityEngine.Random.Range(0, petPrefabs.Length);
			AssetReference assetReference = petPrefabs[prefabIndex];
			if (assetReference != null)
			{
				NetworkPrefab.SpawnNetworkPrefab(assetReference, delegate(HawkNetworkBehaviour x)
				{
					if (x)
					{
						// Only spawns that are Pets get a move target; others just vanish on their
						// timer.
						Pet pet = x as Pet;
						if (pet)
						{
							pet.GetPetMovement().ServerSetTarget(transform.position);
						}
						float vanishSeconds = UnityEngine.Random.Range(15f, 25f);
						VanishComponent.VanishAndDestroy(x.gameObject, vanishSeconds);
					}
				}, transform.position, null, null, true, true, false, true);
			}
		}
	}
}
