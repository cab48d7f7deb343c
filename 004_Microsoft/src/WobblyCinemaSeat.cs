/*
 * Reacts to a player sitting in or leaving the seat via actionEnter. Entering hides and locks the
 * minimap for the local player and turns off collisions between every collider on the character
 * and every seat collider; leaving undoes both. The callbacks are subscribed in NetworkStart.
 */
using UnityEngine;
using HawkNetworking;

public class WobblyCinemaSeat : HawkNetworkSubBehaviour
{
	[SerializeField]
	private ActionEnterExitInteract actionEnter;

	[SerializeField]
	private Transform colliderParent;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		actionEnter.onPlayerEntered += OnPlayerEntered;
		actionEnter.onPlayerExited += OnPlayerExited;
	}

	private void OnPlayerEntered(PlayerController controller)
	{
		if (controller && controller.IsLocal())
		{
			controller.SetMinimapVisible(bVisible: false);
			// The lock is keyed by this seat, and OnPlayerExited releases the same key.
			controller.LockMinimap(this);
		}
		PlayerCharacter playerCharacter = controller.GetPlayerCharacter();
		if (playerCharacter && colliderParent)
		{
			Collider[] characterColliders = playerCharacter.GetComponentsInChildren<Collider>();
			Collider[] seatColliders = colliderParent.GetComponentsInChildren<Collider>();
			foreach (Collider collider in characterColliders)
			{
				foreach (Collider seatCollider in seatColliders)
				{
					// Every pair of character and seat colliders is ignored, so the seated
					// character does not collide with the seat.
					Physics.IgnoreCollision(collider, seatCollider, ignore: true);
				}
			}
		}
	}

	private void OnPlayerExited(PlayerController controller)
	{
		if (controller && controller.IsLocal())
		{
			controller.UnlockMinimap(this);
			// Unlocking comes before showing, so the visibility change is not held back by this
			// seat's lock.
			controller.SetMinimapVisible(bVisible: true);
		}
		PlayerCharacter playerCharacter = controller.GetPlayerCharacter();
		if (playerCharacter && colliderParent)
		{
			Collider[] characterColliders = playerCharacter.GetComponentsInChildren<Collider>();
			Collider[] seatColliders = colliderParent.GetComponentsInChildren<Collider>();
			foreach (Collider collider in characterColliders)
			{
				foreach (Collider seatCollider in seatColliders)
				{
					// Collisions are turned back on for the same pairs that were ignored on entry.
					Physics.IgnoreCollision(collider, seatCollider, ignore: false);
				}
			}
		}
	}
}
