/*
 * Serializable per-line data that plays an optional 2D one-shot and an optional 3D one-shot
 * attached to sound3DTransform, and exposes its camera focus and line index.
 */
using UnityEngine;
using FMODUnity;

[System.Serializable]
public class WeatherResearchStormPlaneDialogPlayerLineData
{
	[SerializeField] private byte lineIndex;
	[SerializeField] private CameraFocusTransition cameraFocus;
	[SerializeField, EventRef] private string sound2D;
	[SerializeField, EventRef] private string sound3D;
	[SerializeField] private Transform sound3DTransform;

	private float time2D;
	private float time3D;
	
	public void Play()
	{
		Play2DSound();
		Play3DSound();
	}

	private void Play2DSound()
	{
		// Repeat calls within 0.1 s of the last accepted one are ignored, timed separately for
		// each sound.
		if ( Time.time - time2D < 0.1f )
		{
			return;
		}

		time2D = Time.time;

		if (!string.IsNullOrEmpty(sound2D))
		{
			RuntimeManager.PlayOneShot(sound2D);
		}
	}

	private void Play3DSound()
	{
		//Ignore duplicate calls within a short time
		if (Time.time - time3D < 0.1f)
		{
			return;
		}

		time3D = Time.time;

		// The 3D sound needs both an event path and a transform to attach to.
		if (!string.IsNullOrEmpty(sound3D) && sound3DTransform)
		{
			RuntimeManager.PlayOneShotAttached(sound3D, sound3DTransform.gameObject);
		}
	}

	public CameraFocus GetCameraFocus()
	{
		return cameraFocus;
	}

	public byte GetLineIndex()
	{
		return lineIndex;
	}
}
