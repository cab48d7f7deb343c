/*
 * When interacted with, plays a one-shot rumble from the assigned data for the interacting player
 * and releases the instance right after starting it.
 */
using UnityEngine;

public class TestRumble : ActionInteract {

	[SerializeField]
	private PlayerRumbleDataScriptableObject rumbleDataScriptableObject;

	protected override void OnInteract(PlayerController playerController) {
		if (rumbleDataScriptableObject) {
			PlayerRumbleInstance rumble = rumbleDataScriptableObject.CreateInstance(PlayerRumbleMode.Oneshot, playerController) ;
			rumble.Play();
			rumble.Release();
		}
	}

}
