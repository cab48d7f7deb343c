/*
 * Spawn point that pushes each newly spawned character with a force given in the spawn transform's
 * local space, applied with the configured force mode.
 */
using ModWobblyLife;
using UnityEngine;

public class PlayerCharacterForceSpawnPoint : PlayerCharacterSpawnPoint
{
	[SerializeField]
	private Vector3 relativeForce;
	[SerializeField]
	private ForceMode forceMode;

    public override void OnPlayerCharacterSpawned(PlayerCharacter playerCharacter)
    {
		base.OnPlayerCharacterSpawned(playerCharacter);

        if (playerCharacter)
		{
			PlayerCharacterMovement playerCharacterMovement = playerCharacter.GetPlayerCharacterMovement();
            if (playerCharacterMovement)
			{
				// TransformVector rotates and scales the local force into world space but ignores
				// position, so turning the spawn point turns the push.
				playerCharacterMovement.AddForceToBody(GetSpawnTransform().TransformVector(relativeForce), forceMode);
			}
		}
    }
}
