/*
 * Groups a renderer, a camera focus and a particle into one serializable inspector entry.
 */
using UnityEngine;

[System.Serializable]
public class JellyManBasementCarWheel
{
	public Renderer renderer;

	public CameraFocusTransition cameraFocus;

	public BaseParticle particle;
}
