/*
 * Ties a networked pet object to its owning player and keeps its minimap icon and floating name
 * tag in step with that player. Setup stores the owner, notifies listeners and re-runs the
 * following handler, which adds an owner-side minimap icon only while the pet is not following.
 * Names set on the server are broadcast to clients through a buffered RPC, and every copy goes
 * through SetPetName_Internal. That method updates the minimap title and either retitles the
 * existing tag or loads one asynchronously, placing it above the pet's combined renderer bounds or
 * at an override anchor. Saved options switch tag visibility, and colour and GUID components are
 * fetched lazily on first use.
 */
using System;
using HawkNetworking;
using UMod;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization.Settings;
using UnityEngine.ResourceManagement.AsyncOperations;

[RequireComponent(typeof(GUIDComponent))]
[RequireComponent(typeof(PetMovement))]
[RequireComponent(typeof(PetSound))]
[RequireComponent(typeof(PlayerVisibilityRenderer))]
[RequireComponent(typeof(PropColour))]
[RequireComponent(typeof(PetRenderer))]
[DisallowMultipleComponent]
public class Pet : HawkNetworkBehaviour
{
	public delegate void PetOwnerDelegate(PlayerController petOwner);

	private const float NameOffset = 0.5f;

	[SerializeField]
	private string petDefaultName = "Default Name";

	/// <summary>
	/// Invoked from Setup with the new owner; the null-conditional call means having no subscribers
	/// is fine.
	/// </summary>
	public PetOwnerDelegate onPetOwnerChanged;

	/// <summary>
	/// RPC id assigned in RegisterRPCs; SetPetName sends on it and ClientSetPetName receives it.
	/// </summary>
	private byte RPC_CLIENT_SET_PET_NAME;

	[SerializeField]
	private Sprite minimapIconSprite;

	[SerializeField]
	private Transform petNameOverrideAnchor;

	private PlayerController petOwner;

	private PetMovement petMovement;

	private PropColour propColour;

	private CharacterNameTag petNameTag;

	/// <summary>
	/// True while a name tag load is in flight, so renames before it completes start no second
	/// instantiation; it is reset only when the load succeeds for a still-living pet.
	/// </summary>
	private bool bPetNameCreation;

	private PetRenderer petRenderer;

	private GUIDComponent guidComponent;

	private MinimapIcon minimapIcon;

	private string petName;

	/// <summary>
	/// Last requested visibility, kept so a tag that finishes loading later starts active or
	/// inactive to match.
	/// </summary>
	private bool bPetNameVisible;

	/// <summary>
	/// Created together with the minimap icon so later renames can update the icon title; it stays
	/// set after the icon is destroyed.
	/// </summary>
	private MinimapIconMapInfo mapInfo;

	protected override void Awake()
	{
		base.Awake();
		petMovement = GetComponent<PetMovement>();
		petRenderer = GetComponent<PetRenderer>();
		if (petMovement)
		{
			petMovement.onPetFollowingChanged += OnPetFollowingChanged;
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (petNameTag)
		{
			// The tag came from Addressables.InstantiateAsync, so it is handed back through
			// Addressables.ReleaseInstance.
			Addressables.ReleaseInstance(petNameTag.gameObject);
		}
	}

	protected virtual void OnEnable()
	{
		SaveGameManager.onApplySettings += OnApplySettings;
		// Applied at once so a pet enabled after the settings were loaded picks up the current
		// name visibility.
		OnApplySettings();
	}

	protected virtual void OnDisable()
	{
		SaveGameManager.onApplySettings -= OnApplySettings;
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_PET_NAME = networkObject.RegisterRPC(ClientSetPetName);
	}

	public virtual void Setup(PlayerController petOwner)
	{
		this.petOwner = petOwner;
		onPetOwnerChanged?.Invoke(petOwner);
		if (petMovement)
		{
			// Re-run with the current following state so the minimap icon reflects the new owner.
			OnPetFollowingChanged(petMovement.IsPetFollowing());
		}
	}

	private void OnApplySettings()
	{
		if (SaveGameManager.Instance)
		{
			SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
			if (optionsData != null)
			{
				SetPetNameVisible(optionsData.bShowPetNames);
			}
		}
	}

	/// <summary>
	/// While following, any minimap icon is removed. Otherwise only the network owner acts: it
	/// creates the icon once, hidden and titled with the current name, then shows it clamped to the
	/// minimap for the owner player; without an owner the icon stays hidden.
	/// </summary>
	private void OnPetFollowingChanged(bool bPetFollowing)
	{
		if (bPetFollowing)
		{
			if (minimapIcon)
			{
				UnityEngine.Object.Destroy(minimapIcon);
				minimapIcon = null;
			}
			return;
		}
		if (networkObject != null && networkObject.IsOwner())
		{
			if (!minimapIcon)
			{
				minimapIcon = gameObject.AddComponent<MinimapIcon>();
				mapInfo = new MinimapIconMapInfo(GetPetName(), "", null);
				minimapIcon.SetOverrideInfoData(mapInfo);
				minimapIcon.HideAll();
			}
			if (minimapIcon && petOwner)
			{
				minimapIcon.SetIcon(minimapIconSprite, MinimapCategory.Gameplay);
				minimapIcon.SetClampToMinimap(bClampToMinimap: true);
				minimapIcon.Show(petOwner);
			}
		}
	}

	private void ClientSetPetName(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server applied the name in SetPetName before broadcasting, so it ignores its own
		// copy of the RPC.
		if (!networkObject.IsServer())
		{
			SetPetName_Internal(reader.ReadString());
		}
	}

	public void SetPetData(PetData petData)
	{
		SetColour(petData.petColor);
		SetPetName(petData.petName);
	}

	public void SetColour(Color color)
	{
		if (!propColour)
		{
			propColour = GetComponent<PropColour>();
		}
		if (propColour)
		{
			propColour.SetPrimaryColour(color, true);
		}
	}

	public Color GetColour()
	{
		if (!propColour)
		{
			propColour = GetComponent<PropColour>();
		}
		return propColour.GetPrimaryColor();
	}

	public PlayerController GetPetOwner()
	{
		return petOwner;
	}

	public PetMovement GetPetMovement()
	{
		return petMovement;
	}

	public string GetPetDefaultName()
	{
		return petDefaultName;
	}

	public string GetPetName()
	{
		return petName;
	}

	public void SetPetName(string petName)
	{
		// On the server the name goes to all receivers with the buffer cleared, so late joiners
		// get only the latest name; on a client the change stays local.
		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_SET_PET_NAME, bClearBuffered: true, RPCRecievers.All, petName);
		}
		SetPetName_Internal(petName);
	}

	public void SetPetNameVisible(bool bPetNameVisible)
	{
		this.bPetNameVisible = bPetNameVisible;
		SetPetNameVisible_Internal(bPetNameVisible);
	}

	private void SetPetNameVisible_Internal(bool bPetNameVisible)
	{
		if (petNameTag)
		{
			petNameTag.SetVisibleAll(bPetNameVisible);
		}
	}

	public bool IsPetNameVisible()
	{
		return bPetNameVisible;
	}

	/// <summary>
	/// Stores the name, then updates the minimap title and either an existing tag or a tag still to
	/// be created.
	/// </summary>
	private void SetPetName_Internal(string petName)
	{
		this.petName = petName;
		if (mapInfo != null)
		{
			mapInfo.SetTitle(petName);
		}
		if (petNameTag)
		{
			petNameTag.SetText(petName);
			return;
		}
		if (bPetNameCreation)
		{
			return;
		}
		// The renderer list is captured before the asynchronous load, and its bounds are read
		// inside the completion callback.
		Renderer[] componentsInChildren = GetComponentsInChildren<Renderer>();
		bPetNameCreation = true;
		Addressables.InstantiateAsync("Game/Prefabs/Pet/Utils/Pet_NameTag.prefab", base.transform, instantiateInWorldSpace: true).Completed += delegate(AsyncOperationHandle<GameObject> x)
		{
			if (x.Status == AsyncOperationStatus.Succeeded)
			{
				// The pet may have been destroyed while loading, in which case the loaded instance
				// is released; bPetNameCreation is left true here.
				if (!this || componentsInChildren == null || !gameObject)
				{
					Addressables.ReleaseInstance(x.Result);
				}
				else
				{
					bPetNameCreation = false;
					petNameTag = x.Result.GetComponent<CharacterNameTag>();
					if (petNameTag)
					{
						// The pet is moved to the world origin and the height anchor to its
						// parent's origin while bounds are measured, so the world-space box lines
						// up with offsets under the pet's root; both positions are restored right
						// after.
						Vector3 position = base.transform.position;
						base.transform.position = Vector3.zero;
						Transform transform = null;
						if (petMovement)
						{
							transform = petMovement.GetHeightAnchor();
						}
						Vector3 localPosition = Vector3.zero;
						if (transform)
						{
							localPosition = transform.transform.localPosition;
							transform.transform.localPosition = Vector3.zero;
						}
						Bounds bounds = default(Bounds);
						// With no renderers the box stays default: centre zero, size zero. The
						// first renderer seeds the box, and the remaining ones are added unless
						// they are particle system renderers.
						if (componentsInChildren.Length != 0)
						{
							bounds = new Bounds(componentsInChildren[0].bounds.center, componentsInChildren[0].bounds.size);
							for (int i = 1; i < componentsInChildren.Length; i++)
							{
								if (!(componentsInChildren[i] is ParticleSystemRenderer))
								{
									bounds.Encapsulate(componentsInChildren[i].bounds);
								}
							}
						}
						base.transform.position = position;
						if (transform)
						{
							transform.transform.localPosition = localPosition;
						}
						if (transform)
						{
							petNameTag.transform.parent = transform;
						}
						petNameTag.transform.localScale = Vector3.one;
						// The tag starts active only if names are currently meant to be visible.
						petNameTag.gameObject.SetActive(bPetNameVisible);
						if (petNameOverrideAnchor)
						{
							petNameTag.transform.parent = petNameOverrideAnchor.transform;
							petNameTag.transform.localPosition = Vector3.zero;
						}
						else
						{
							// Example: a box centre y of 0.4 and extents.y of 0.4 give a local y
							// of 0.4 + 0.4 + 0.5 = 1.3, which is half a unit above the top of the
							// box.
							petNameTag.transform.localPosition = bounds.center + Vector3.up * (bounds.extents.y + 0.5f);
						}
						petNameTag.SetText(petName);
					}
				}
			}
		};
	}

	/// <summary>
	/// Counts as unlocked unless a PetLocked with a hint sprite exists and the player has a pet
	/// component; only then does the player's unlock record decide.
	/// </summary>
	public bool IsUnlocked(PlayerController playerController)
	{
		PetLocked petLocked = GetComponent<PetLocked>();
		if (petLocked && petLocked.GetLockedHintSprite() && playerController)
		{
			PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
			if (playerControllerPet)
			{
				return playerControllerPet.IsPetUnlocked(this);
			}
		}
		return true;
	}

	public Guid GetGuid()
	{
		if (!guidComponent)
		{
			guidComponent = GetComponent<GUIDComponent>();
		}
		if (guidComponent)
		{
			return guidComponent.GetGUID();
		}
		// Returned when no GUIDComponent is found.
		return Guid.Empty;
	}

	public PetRenderer GetPetRenderer()
	{
		return petRenderer;
	}
}
