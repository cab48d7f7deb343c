/*
 * Interior of the wizard tent. On Awake it finds the tent manager and places a keep-chunk-loaded
 * lock at the current tent wagon's position, parented to itself. While any player is inside its
 * trigger, it registers itself with the manager as a handle that blocks the tent from moving. It
 * removes that handle when the last player leaves or when it is destroyed.
 */
using HawkNetworking;
using UnityEngine;

public class WizardTentInside : HawkNetworkBehaviour, IProcessSceneChunkObjects
{
	[SerializeField]
	private WobblyPlayerCharacterTrigger characterTrigger;

	[SerializeField]
	private WorldKeepChunkLoadedLock keepChunkLoadedPrefab;

	private WizardTentManager tentManager;

	protected override void Awake()
	{
		base.Awake();
		tentManager = FindObjectOfType<WizardTentManager>();
		if (tentManager)
		{
			HawkNetworkBehaviour wizardTentWagon = tentManager.GetWizardTentWagon();
			if (wizardTentWagon)
			{
				// With no prefab configured, a bare object carrying the lock component is created
				// at the wagon position instead.
				if (!keepChunkLoadedPrefab)
				{
					new GameObject("Keep outside chunk loaded")
					{
						transform =
						{
							position = wizardTentWagon.transform.position,
							parent = transform
						}
					}.gameObject.AddComponent<WorldKeepChunkLoadedLock>();
				}
				else
				{
					Object.Instantiate(keepChunkLoadedPrefab, wizardTentWagon.transform.position, Quaternion.identity, transform);
				}
			}
		}
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		characterTrigger.onFirstPlayerEnter += OnFirstPlayerEnter;
		characterTrigger.onLastPlayerExit += OnLastPlayerExit;
		// Players already overlapping before the handlers were attached raised no enter event, so
		// the first of them is handled at once.
		if (characterTrigger.ContainsPlayers())
		{
			OnFirstPlayerEnter(characterTrigger.GetOverlappingPlayers()[0]);
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (tentManager)
		{
			tentManager.RemoveStopChangeLocation(this);
		}
	}

	private void OnFirstPlayerEnter(PlayerCharacter playerCharacter)
	{
		if (tentManager)
		{
			tentManager.AddStopChangeLocation(this);
		}
	}

	private void OnLastPlayerExit(PlayerCharacter playerCharacter)
	{
		if (tentManager)
		{
			tentManager.RemoveStopChangeLocation(this);
		}
	}

	public bool IsProcessSceneChunkObjectAllowed()
	{
		return false;
	}
}
