/*
 * Lets a worn cape spawn a networked door in front of its wearer. On the owning player,
 * ClothingUpdate shows an input hint, and pressing it sets custom bit 0. That bit is the request
 * flag read by OnCustomMaskUpdated, which acts on it only on the server. There it finds a surface
 * ahead of or below the wearer, spawns the door prefab there and keeps the spawned door in
 * capeDoor.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

public class ClothingWizardMagicCape : ClothingCustom
{
	[SerializeField]
	private LocalizedString spawnMagicDoorHint;

	[SerializeField]
	private AssetReference doorPrefab;

	[SerializeField]
	private float preferredDoorDistance = 2f;

	[SerializeField]
	private LoadScene[] allowedScenes;

	/// <summary>
	/// Set while a spawn is outstanding and cleared in the spawn callback, so repeated mask updates
	/// don't start a second door.
	/// </summary>
	private bool bPendSpawn;

	private RagdollController ragdollController;

	private ClothingWizardMagicCapeDoor capeDoor;

	/// <summary>
	/// Holds the Time.time of the last button press, despite its name.
	/// </summary>
	private float timeSinceDoorSpawn;

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
		// Example: a press at Time.time 10 keeps bit 0 set until 11, which blocks the hint and any
		// new request meanwhile.
		if (GetCustomBit(0) && Time.time - timeSinceDoorSpawn >= 1f)
		{
			SetCustomBit(0, bOn: false);
		}
		bool bShowHint = IsAllowedCustom() && bInputEnabled && !bInEnteredAction && !GetCustomBit(0);
		// With no RagdollController this check is skipped; with one that reports not active, the
		// hint is hidden.
		if (ragdollController && !ragdollController.IsActiveRagdoll())
		{
			bShowHint = false;
		}
		// A null list allows every scene; a non-null list, even an empty one, allows only the
		// scenes it contains.
		if (bShowHint && allowedScenes != null)
		{
			bShowHint = false;
			LoadScene activeLoadScene = UnitySingleton<GameInstance>.Instance.GetActiveLoadScene();
			for (int i = 0; i < allowedScenes.Length; i++)
			{
				if (activeLoadScene == allowedScenes[i])
				{
					bShowHint = true;
					break;
				}
			}
		}
		SetInputHintVisible(bShowHint);
	}

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		// Doors are spawned only on the server, only while bit 0 requests one, and only with no
		// spawn pending and a valid prefab key.
		if (!IsServer() || !GetCustomBit(0) || bPendSpawn || doorPrefab == null || !doorPrefab.RuntimeKeyIsValid())
		{
			return;
		}
		CharacterCustomize characterCustomize = clothingPiece.GetCharacterCustomize();
		if (!characterCustomize)
		{
			return;
		}
		PlayerCharacterMovement movement = characterCustomize.GetComponent<PlayerCharacterMovement>();
		if (!movement)
		{
			return;
		}
		Vector3 centerFeetPosition = movement.GetCenterFeetPosition();
		// The forward cast starts one unit above the feet and runs preferredDoorDistance along the
		// body's facing, so with the default of 2 it ends 2 units ahead.
		Vector3 castStart = movement.GetCenterFeetPosition() + Vector3.up;
		Vector3 castEnd = castStart + movement.GetPlayerBody().transform.forward * preferredDoorDistance;
		Vector3 position = castEnd;
		int mask = LayerMask.GetMask("World", "WorldLarge", "Terrain", "Default", "Building", "MeshDisplacement");
		if (doorPrefab == null || !doorPrefab.RuntimeKeyIsValid())
		{
			return;
		}
		bool bFoundSurface = false;
		Vector3 up = Vector3.up;
		if (Physics.Linecast(castStart, castEnd, out var hitInfo, mask, QueryTriggerInteraction.Ignore))
		{
			// Stepping one unit out along the hit normal lets the following down cast start clear
			// of the struck surface.
			position = hitInfo.point + hitInfo.normal;
			up = hitInfo.normal;
			bFoundSurface = true;
		}
		// The down cast reaches up to 5 units below the forward hit or the free end point, and its
		// result overrides the forward hit.
		if (Physics.Raycast(position, Vector3.down, out hitInfo, 5f, mask, QueryTriggerInteraction.Ignore))
		{
			position = hitInfo.point;
			up = hitInfo.normal;
			bFoundSurface = true;
		}
		if (!bFoundSurface)
		{
			return;
		}
		// Surfaces whose normal is less than 0.4 along world up, steeper than about 66 degrees,
		// get no door.
		if (Vector3.Dot(Vector3.up, up) < 0.4f)
		{
			return;
		}
		Quaternion doorRotation = Quaternion.FromToRotation(Vector3.up, up);
		Vector3 offsetFromFeet = position - centerFeetPosition;
		// Turns the door toward the horizontal direction from the feet to the spot: an offset of
		// (0, 0, 2) gives 0 degrees and (2, 0, 0) gives 90.
		float y = Mathf.Atan2(offsetFromFeet.x, offsetFromFeet.z) * Mathf.Rad2Deg;
		doorRotation *= Quaternion.AngleAxis(y, Vector3.up);
		bPendSpawn = true;
		NetworkPrefab.SpawnNetworkPrefab(doorPrefab, delegate(HawkNetworkBehaviour x)
		{
			bPendSpawn = false;
			// An object that isn't a cape door is destroyed, and a null result only clears the
			// pending flag.
			if (x)
			{
				if (x is ClothingWizardMagicCapeDoor clothingWizardMagicCapeDoor)
				{
					capeDoor = clothingWizardMagicCapeDoor;
				}
				else
				{
					x.networkObject.Destroy();
				}
			}
		}, position, doorRotation, null, false, true, false, true);
		if (capeDoor)
		{
			capeDoor.ServerHide();
		}
	}

	protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesReady(clothingPiece, characterCustomize);
		ragdollController = characterCustomize.GetComponent<RagdollController>();
		SetCustomBit(0, bOn: false);
		SetInputHintVisible(bVisible: false);
	}

	protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesDestroy(clothingPiece, characterCustomize);
		SetInputHintVisible(bVisible: false);
		SetCustomBit(0, bOn: false);
		if (capeDoor)
		{
			capeDoor.ServerHide();
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		SetInputHintVisible(bVisible: false);
	}

	private void OnDisable()
	{
		SetInputHintVisible(bVisible: false);
	}

	private void SetInputHintVisible(bool bVisible)
	{
		// Only the locally controlled player's hints are touched, so remote copies of the cape add
		// or remove none.
		if (playerController && playerController.IsLocal())
		{
			PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
			if (playerControllerInputHint)
			{
				if (bVisible)
				{
					playerControllerInputHint.AddHint(this, GetInputHintActionIDStr(), spawnMagicDoorHint.GetLocalizedString(), OnAction, 0, false);
				}
				else
				{
					playerControllerInputHint.RemoveHint(this, GetInputHintActionIDStr());
				}
			}
		}
	}

	private void OnAction(InputHintData hintData, Rewired.Player player)
	{
		// Only a fresh press counts, and the recorded time drives the one-second reset in
		// ClothingUpdate.
		if (player.GetButtonDown(GetInputHintActionID()))
		{
			SetInputHintVisible(bVisible: false);
			SetCustomBit(0, bOn: true);
			timeSinceDoorSpawn = Time.time;
		}
	}
}
