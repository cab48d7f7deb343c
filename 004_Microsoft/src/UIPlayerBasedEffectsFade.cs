using System;
using System.Collections;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fades a full-screen image in or out through the shader's "_FadeValue" property.
/// </summary>
[ExecuteInEditMode]
[ExecuteAlways]
public class UIPlayerBasedEffectsFade : UIPlayerBasedElement
{
	private static int Shader_FadeValue_ID = Shader.PropertyToID("_FadeValue");

	[SerializeField] private RawImage image      = null;
	[SerializeField][Range(0, 1)] private float editorFade = 0;

	private Material effectMaterial;

	private Coroutine fadeCoroutine;

	protected override void Awake()
	{
		base.Awake();
		editorFade = 0;

		if(Application.isPlaying)
		{
			if(image)
			{
				// Each instance gets its own material copy so one player's fade does not change
				// the shared material.
				effectMaterial = new Material(image.material); //Clone
				image.material = effectMaterial;
				image.enabled = false;
			}
		}
	}

	private void OnValidate()
	{
	
	}

	public void Fade_In_Out(float fadeInSeconds, float fadeOutSeconds, Color color, Action onComplete = null)
	{
		// Fade_Out starts from the fade-in's completion callback, so the image stays fully covered
		// between the two.
		Fade_In(fadeInSeconds, color, () => Fade_Out(fadeOutSeconds, onComplete));
	}

	public void Fade_In(float seconds, Color color, Action onComplete = null)
	{
		// Only one fade runs at a time; stopping one early skips its onComplete.
		if(fadeCoroutine != null)
		{
			StopCoroutine(fadeCoroutine);
		}
		fadeCoroutine = StartCoroutine(Fade_In_Enumerator(seconds, color, onComplete));
	}

	public void Fade_Out(float seconds, Action onComplete = null)
	{
		if(fadeCoroutine != null)
		{
			StopCoroutine(fadeCoroutine);
		}
		fadeCoroutine = StartCoroutine(Fade_Out_Enumerator(seconds, onComplete));
	}

	private IEnumerator Fade_In_Enumerator(float seconds, Color color, Action onComplete = null)
	{
		float starttime = Time.time;
		float lerp = 0;

		if(image)
		{
			image.color = color;
			effectMaterial.SetFloat(Shader_FadeValue_ID, 0);
			image.enabled = true;
		}

		if(effectMaterial)
		{
			// The last step can give a value a little over 1, for example 1.02 when the frame
			// passes the end. A seconds value of 0 gives infinity and ends after one frame.
			while(lerp <= 1)
			{
				yield return null;
				lerp = (Time.time - starttime) / seconds;
				effectMaterial.SetFloat(Shader_FadeValue_ID, lerp);
			}
		}

		fadeCoroutine = null;

		onComplete?.Invoke();
	}

	private IEnumerator Fade_Out_Enumerator(float seconds, Action onComplete = null)
	{
		float starttime = Time.time;
		float lerp = 0;

		if(effectMaterial)
		{
			while(lerp <= 1)
			{
				yield return null;
				lerp = (Time.time - starttime) / seconds;
				effectMaterial.SetFloat(Shader_FadeValue_ID, 1 - lerp);
			}
		}

		if(image)
		{
			image.enabled = false;
		}

		fadeCoroutine = null;

		onComplete?.Invoke();
	}

	public void SetFadeAmount(float amount)
	{
		if(image)
		{
			// An amount of 0 or less also hides the image.
			image.     enabled = amount > 0;
			effectMaterial.SetFloat(Shader_FadeValue_ID, amount);
		}
	}

	public float GetFadeAmount()
	{
		return effectMaterial.GetFloat(Shader_FadeValue_ID);
	}
}
