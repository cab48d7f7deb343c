/*
 * Animates bone scales on a child CharacterCustomize from curves and plays delayed sounds at its
 * hip. Start finds each entry's bone and records its original scale. Update multiplies each
 * entry's scale vector by its curve at the elapsed time, and destroys the component once every
 * curve is past its last key. OnDestroy then restores every found bone's original scale.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class WizardEffectCharacterBodyAdjustment : MonoBehaviour
{
	public WizardEffectCharacterBodyAdjustment_BodyScale[] bodyScales;
	public WizardEffectCharacterBodyAdjustment_Sound[] sounds;

	private float time = 0f;

	private CharacterCustomize characterCustomize;
	
	private void Start()
	{
		time = Time.time;

		characterCustomize = GetComponentInChildren<CharacterCustomize>();
		if (characterCustomize)
		{
			for (int i = 0; i < bodyScales.Length; i++)
			{
				var bodyScale = bodyScales[i];
				bodyScale.bone = characterCustomize.GetBone(bodyScale.boneName);
				if (bodyScale.bone)
				{
					bodyScale.orignalScale = bodyScale.bone.localScale;
				}
				// Writing the element back keeps the found bone and original scale in the array
				// for Update and OnDestroy.
				bodyScales[i] = bodyScale;
			}
			
			if (sounds != null)
			{
				for (int i = 0; i < sounds.Length; i++)
				{
					StartCoroutine(SoundDelay(sounds[i]));
				}
			}
		}
	}

	private IEnumerator SoundDelay(WizardEffectCharacterBodyAdjustment_Sound sound)
	{
		if (sound.delaySeconds > 0f)
		{
			float time = Time.time;
			// The sound plays on the first frame after more than delaySeconds have passed. A delay
			// of zero or less plays at once.
			while (Time.time - time <= sound.delaySeconds)
			{
				yield return null;
			}
		}

		if (!string.IsNullOrEmpty(sound.sound) && characterCustomize)
		{
			Transform hipBone = characterCustomize.GetBone("Hip");
			if (hipBone && !string.IsNullOrEmpty(sound.sound))
			{
				RuntimeManager.PlayOneShotAttached(sound.sound, hipBone.gameObject);
			}
		}
	}

	private void Update()
	{
		float elapsedTime = Time.time - time;
		// Stays true only if every curve's last key is earlier than the elapsed time. With no
		// curves, the component is destroyed on its first Update.
		bool bDestroy = true;
		
		for (int i = 0; i < bodyScales.Length; i++)
		{
			var animation = bodyScales[i].animation;
			if (animation != null)
			{
				var lastKey = animation.keys[animation.length - 1];
				if (lastKey.time >= elapsedTime)
				{
					bDestroy = false;
				}

				if (bodyScales[i].bone)
				{
					var scaleVec = bodyScales[i].scaleVector;
					scaleVec *= animation.Evaluate(elapsedTime);
					// A zero axis, whether from the vector or the curve, keeps the bone's original
					// value: scaleVector (0, 2, 0) at a curve value of 1.5 gives (original x, 3,
					// original z).
					if (scaleVec.x == 0f) scaleVec.x = bodyScales[i].orignalScale.x;
					if (scaleVec.y == 0f) scaleVec.y = bodyScales[i].orignalScale.y;
					if (scaleVec.z == 0f) scaleVec.z = bodyScales[i].orignalScale.z;
					bodyScales[i].bone.localScale = scaleVec;
				}
			}
		}

		if (bDestroy)
		{
			Destroy(this);
		}
	}

	private void OnDestroy()
	{
		for (int i = 0; i < bodyScales.Length; i++)
		{
			if (bodyScales[i].bone)
			{
				bodyScales[i].bone.localScale = bodyScales[i].orignalScale;
			}
		}
	}
}
