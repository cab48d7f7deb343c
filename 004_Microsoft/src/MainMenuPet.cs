/*
 * Shows the last selected player's pet at a spawn point on the main menu and makes it flourish at
 * random intervals. The pet is spawned from saved data in Start and again each time the save
 * manager reports newly loaded data, replacing any pet already shown. Update triggers a flourish
 * each time a random delay between minFlourish and maxFlourish seconds has elapsed.
 */
using System;
using HawkNetworking;
using UnityEngine;

public class MainMenuPet : MonoBehaviour
{
	[SerializeField]
	private float minFlourish = 5f;

	[SerializeField]
	private float maxFlourish = 20f;

	[SerializeField]
	private bool bAllowFlourish = true;

	[SerializeField]
	private Transform spawnPoint;

	/// <summary>
	/// Time.time of the last flourish; timeFlourish holds the delay until the next one.
	/// </summary>
	private float time;

	private float timeFlourish;

	private Pet pet;

	private void Start()
	{
		SavePlayerPersistentData lastSelectedPlayerPersistentData = SaveGameManager.Instance.GetLastSelectedPlayerPersistentData();
		if (lastSelectedPlayerPersistentData != null)
		{
			this.OnLoaded(lastSelectedPlayerPersistentData);
		}
		// With the defaults 5 and 20, the first flourish comes anywhere from 5 to 20 seconds after
		// time zero.
		this.timeFlourish = UnityEngine.Random.Range(this.minFlourish, this.maxFlourish);
	}

	private void OnEnable()
	{
		if (SaveGameManager.Instance)
		{
			SaveGameManager.Instance.onLastSelectedPlayerPersistentDataLoaded += OnLoaded;
		}
	}

	private void OnDisable()
	{
		// Unsubscribes only while the save manager still exists.
		if (SaveGameManager.InstanceExists)
		{
			SaveGameManager.Instance.onLastSelectedPlayerPersistentDataLoaded -= OnLoaded;
		}
	}

	private void Update()
	{
		// A flourish fires once the elapsed time reaches the delay, even without a pet, and the
		// next random delay is drawn at that point.
		if (this.bAllowFlourish && Time.time - this.time >= this.timeFlourish)
		{
			this.time = Time.time;
			this.timeFlourish = UnityEngine.Random.Range(this.minFlourish, this.maxFlourish);
			if (this.pet)
			{
				PetMovement petMovement = this.pet.GetPetMovement();
				if (petMovement)
				{
					petMovement.TriggerFlourish(false);
				}
			}
		}
	}

	private void OnLoaded(SavePlayerPersistentData data)
	{
		// The old pet is destroyed at once, before the new one finishes loading.
		if (this.pet)
		{
			UnityEngine.Object.Destroy(this.pet.gameObject);
		}
		// The pet lookup waits until persistent content has loaded.
		UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(delegate
		{
			PetData? selectedPet = data.PetData.GetSelectedPet();
			if (selectedPet.HasValue)
			{
				PetAssetReference petPrefab = UnitySingleton<PetManager>.Instance.GetPetPrefab(selectedPet.Value.guid);
				if (petPrefab != null && this.spawnPoint && Guid.TryParse(petPrefab.prefab.AssetGUID, out var result))
				{
					HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(result, delegate(HawkNetworkBehaviour x)
					{
						Pet pet = x as Pet;
						if (pet)
						{
							// Checked again inside the instantiate callback, because another pet
							// may have been assigned while this one was being created.
							if (this.pet)
							{
								UnityEngine.Object.Destroy(this.pet.gameObject);
							}
							pet.SetPetData(selectedPet.Value);
							// The pet's name label is hidden on the menu.
							pet.SetPetNameVisible(bPetNameVisible: false);
							this.pet = pet;
						}
					}, this.spawnPoint.position, this.spawnPoint.rotation);
				}
			}
		});
	}

	private void OnDrawGizmos()
	{
		if (this.spawnPoint)
		{
			Gizmos.color = Color.yellow;
			Gizmos.DrawWireCube(transform.position + Vector3.up * 0.5f, Vector3.one);
		}
	}
}
