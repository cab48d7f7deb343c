/*
 * Plays the fish movement sound at the object's position when an animation event calls it, unless
 * the event path is empty.
 */
using FMODUnity;

using UnityEngine;

public class LabFish : MonoBehaviour {

	[SerializeField]
	[EventRef]
	private string sound = "event:/Objects/MountainBase/ScienceLab/Objects_ScienceLab_Fish_Large_Movement";

	private void AnimationEvent_PlaySound() {
		if(!string.IsNullOrEmpty(sound)) {
			RuntimeManager.PlayOneShot(sound, transform.position);
		}
	}
}
