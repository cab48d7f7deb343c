/*
 * An immutable record of a cutscene's opaque handle, its player controller and whether movement is
 * allowed, plus a snapshot taken at construction of whether the player's character existed and was
 * active in the hierarchy.
 */
using UnityEngine;

public class WorldMissionCutsceneHandle
{
	public readonly object handle;
	public readonly PlayerController playerController;
	public readonly bool bPlayerExistsBeforeCutscene;
	public readonly bool bAllowMovement;

	public WorldMissionCutsceneHandle(object handle, PlayerController playerController, bool bAllowMovement)
	{
		this.handle = handle;
		this.playerController = playerController;
		this.bAllowMovement = bAllowMovement;
		if (playerController)
		{
			// With a null controller this stays false.
			bPlayerExistsBeforeCutscene = playerController.GetPlayerCharacter() && playerController.GetPlayerCharacter().gameObject.activeInHierarchy;
		}
	}
}
