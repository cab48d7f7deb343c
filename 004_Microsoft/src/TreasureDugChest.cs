/*
 * Handles chest events by playing FMOD open or close sounds at its position and starting or
 * stopping the open particle. OnReward forwards to the TreasureDug on this object or a parent,
 * which spawns the rewards.
 */
using FMODUnity;
using UnityEngine;

public class TreasureDugChest : MonoBehaviour
{
	[EventRef]
	[SerializeField]
	private string openSound = "event:/Objects/Objects_TreasureChestOpening";

	[EventRef]
	[SerializeField]
	private string closeSound = "event:/Objects/Objects_TreasureChestClosing";

	[SerializeField]
	private ParticleSystem openParticle;

	private void OnChestOpening()
	{
		if (!string.IsNullOrEmpty(openSound))
		{
			RuntimeManager.PlayOneShot(openSound, transform.position);
		}
		if (openParticle)
		{
			openParticle.Play();
		}
	}

	private void OnChestClosing()
	{
		if (!string.IsNullOrEmpty(closeSound))
		{
			RuntimeManager.PlayOneShot(closeSound, transform.position);
		}
		if (openParticle)
		{
			openParticle.Stop();
		}
	}

	private void OnReward()
	{
		TreasureDug treasureDug = GetComponentInParent<TreasureDug>();
		if (treasureDug)
		{
			treasureDug.Reward();
		}
	}
}
