using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Plays the sleep sequence: the screen fades to sleep, dream images appear, then the wake-up fade.
/// </summary>
[ExecuteInEditMode]
[ExecuteAlways]
public class UIPlayerBasedEffectsSleep : UIPlayerBasedElement
{
	private static float SleepingTime        = 3;
	private static float DreamSegmentTime    = 6;
	/// <summary>
	/// The full sleep sequence lasts 3 + 6 = 9 seconds.
	/// </summary>
	public static float WaitTime            = SleepingTime + DreamSegmentTime;

	private static int Shader_Sleeping_ID = Shader.PropertyToID("_Sleeping");

	public Action<UIPlayerBasedEffectsSleep> onWakedUp;
	[SerializeField] [FMODUnity.EventRef] private string sound = "event:/Cutscenes/Cutscene_Sleep";
	[SerializeField] private RawImage    sleepEffectImage = null;
	[SerializeField] private Image[]     dreamImages      = null;
	[SerializeField][Range(0, 1)] private float      sleepProgress    = 0;
	[SerializeField] private Sprite[]    dreamSprites     = null;

	private Material sleepEffectMaterial;
	private FMOD.Studio.EventInstance sleepSoundInstance;

	protected override void Awake()
	{
		base.Awake();
		// Starts awake so the first FadeSleep lerps up from 0.
		sleepProgress = 0;

		if(Application.isPlaying)
		{
			if(sleepEffectImage)
			{
				sleepEffectMaterial = new Material(sleepEffectImage.material); //Clone
				sleepEffectImage.material = sleepEffectMaterial;
				sleepEffectImage.enabled = false;

				//All Dreams
				for(int i = 0; i < dreamImages.Length; i++)
				{
					if(dreamImages[i])
					{
						dreamImages[i].enabled = false;
					}
				}
			}

			// Starts hidden until Sleep is called.
			Hide();
		}
	}

	private void OnDestroy()
	{
		if(sleepSoundInstance.isValid())
		{
			sleepSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			sleepSoundInstance.release();
		}
	}

	private void OnValidate()
	{
	
	}

	public void Sleep()
	{
		Show();

		// Stopping running coroutines keeps a sleep and a wake-up from driving the same material
		// at once.
		StopAllCoroutines();
		StartCoroutine(Sleep(true));
	}

	public void WakeUp()
	{
		StopAllCoroutines();
		// A coroutine cannot start on an inactive object, so in that case no wake-up runs and
		// onWakedUp is not raised.
		if(gameObject.activeInHierarchy)
		{
			StartCoroutine(Sleep(false));
		}
	}

	private IEnumerator Sleep(bool bSleeping)
	{
		// Stops the sleep sound from any earlier call before a new one may start.
		if(sleepSoundInstance.isValid())
		{
			sleepSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			sleepSoundInstance.release();
			sleepSoundInstance.clearHandle();
		}

		if(bSleeping)
		{
			if(!string.IsNullOrEmpty(sound))
			{
				sleepSoundInstance = FMODUnity.RuntimeManager.CreateInstance(sound);
				sleepSoundInstance.start();
			}

			yield return StartCoroutine(FadeSleep(bSleeping, SleepingTime));

			yield return StartCoroutine(DreamSegment_Sleep(DreamSegmentTime));
		}
		else
		{
			yield return StartCoroutine(DreamSegment_Wakeup(0.5f));

			yield return StartCoroutine(FadeSleep(bSleeping, 2));
		}

		if(!bSleeping)
		{
			Hide();
			onWakedUp?.Invoke(this);
		}
	}

	private IEnumerator DreamSegment_Sleep(float seconds)
	{
		if(dreamImages == null || dreamImages.Length == 0 || dreamSprites == null)
		{
			yield break;
		}

		// The unique-pick loop below needs at least as many sprites as images, or it would never
		// end.
		if(dreamSprites.Length < dreamImages.Length)
		{
			Debug.LogError("There is not enough dream sprites");
			yield break;
		}

		// Each dream image gets an equal share, half fading in and half fading out: 6 s over 3
		// images gives 2 s each, 1 s per fade.
		float secondsPerDream       = seconds / dreamImages.Length;
		float secondsPerDream_Half  = secondsPerDream * 0.5f;

		List<int> picked = new List<int>();

		for(int i = 0; i < dreamImages.Length; i++)
		{
			int spriteIndex = -1;

			do
			{
				spriteIndex = UnityEngine.Random.Range(0, dreamSprites.Length);
			}
			while(picked.Contains(spriteIndex));

			if(dreamImages[i])
			{
				picked.Add(spriteIndex);
				dreamImages[i].sprite  = dreamSprites[spriteIndex];
				dreamImages[i].enabled = false;
			}
		}

		int dreamIndex = 0;
		while(dreamIndex < dreamImages.Length)
		{
			Image dreamImage = dreamImages[dreamIndex];
			yield return StartCoroutine(FadeImage(dreamImage, secondsPerDream_Half, 0, 1, false));
			yield return StartCoroutine(FadeImage(dreamImage, secondsPerDream_Half, 1, 0, true));
			dreamIndex++;
		}
	}

	private IEnumerator DreamSegment_Wakeup(float seconds)
	{
		if(dreamImages == null || dreamImages.Length == 0)
		{
			yield break;
		}

		//Before Hiding, cache alphas
		float[] alphaStarts = new float[dreamImages.Length];
		for(int i = 0; i < dreamImages.Length; i++)
		{
			if(dreamImages[i])
			{
				alphaStarts[i] = dreamImages[i].color.a;
			}
		}

		//Wake Up
		float startTime = Time.time;
		float lerp = 0;
		while(lerp <= 1)
		{
			yield return null;
			lerp = (Time.time - startTime) / seconds;

			for(int i = 0; i < dreamImages.Length; i++)
			{
				if(dreamImages[i])
				{
					Color color = dreamImages[i].color;
					color.a = Mathf.Lerp(alphaStarts[i], 0, lerp);
					dreamImages[i].color = color;
				}
			}
		}

		//Hide
		for(int i = 0; i < dreamImages.Length; i++)
		{
			if(dreamImages[i])
			{
				dreamImages[i].enabled = false;
			}
		}
	}

	private IEnumerator FadeImage(Image image, float seconds, float startAlpha, float targetAlpha, bool bDisableWhenFinished)
	{
		if(!image)
		{
			yield break;
		}

		float startTime = Time.time;
		float lerp = 0;

		Color color = image.color;
		color.a = startAlpha;
		image.color = color;
		image.enabled = true;

		while(lerp <= 1)
		{
			yield return null;
			lerp = (Time.time - startTime) / seconds;
			color.a = Mathf.Lerp(startAlpha, targetAlpha, lerp);
			image.color = color;
		}

		if(bDisableWhenFinished)
		{
			image.enabled = false;
		}
	}

	private IEnumerator FadeSleep(bool bSleeping, float seconds)
	{
		sleepEffectImage.enabled = true;

		float target     = bSleeping ? 1 : 0;

		float lerp = 0;
		float startTime  = Time.time;
		// Lerps from the current progress so an interrupted fade carries on without a jump.
		float start      = sleepProgress;
		while(lerp <= 1)
		{
			yield return null;
			lerp = (Time.time - startTime) / seconds;
			sleepProgress = Mathf.Lerp(start, target, lerp);
			sleepEffectMaterial.SetFloat(Shader_Sleeping_ID, sleepProgress);
		}

		if(!bSleeping)
		{
			sleepEffectImage.enabled = false;
		}
	}
}
