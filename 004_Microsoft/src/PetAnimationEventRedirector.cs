/*
 * Forwards animation event calls to the PetSound found on this object or a parent during Awake.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PetAnimationEventRedirector : MonoBehaviour
{
	private PetSound petSound;

	private void Awake()
	{
		petSound = GetComponentInParent<PetSound>();
	}

	public void PetSoundOneShot()
	{
		petSound.PetSoundOneShot();
	}

	public void EnterMovementSound()
	{
		petSound.EnterMovementSound();
	}
}
