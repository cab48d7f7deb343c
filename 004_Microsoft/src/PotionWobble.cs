/*
 * Drives a liquid shader from the object's motion. It takes linear and angular velocity from the
 * change in transform between frames and turns them into X/Z wobble amplitudes, which oscillate on
 * a sine wave and decay over time. A fill value is scaled by how much the world-space bounds
 * height has shrunk since Start. Both results go to the renderer each frame through a
 * MaterialPropertyBlock.
 */
using System;
using UnityEngine;

[ExecuteAlways]
public class PotionWobble : MonoBehaviour
{
	[SerializeField]
	private new Renderer renderer;

	[SerializeField]
	private float fillAmount = 0.5f;

	[SerializeField]
	private float minFill = 0.2f;

	private MaterialPropertyBlock propertyBlock;
	private Quaternion previousRotation;
	private Vector3 previousPosition;
	private float potionX;
	private float potionZ;
	private float potionXAdd;
	private float potionZAdd;
	private float sinewave;
	private float time;
	private Vector3 velocity;
	private Vector3 angularVelocity;
	/// <summary>
	/// World bounds captured at Start, taken as the reference height for fill scaling.
	/// </summary>
	private Bounds unrotatedBounds;
	private float fillScale;
	private static int Shader_PotionZ = Shader.PropertyToID("_PotionZ");
	private static int Shader_PotionX = Shader.PropertyToID("_PotionX");
	private static int Shader_Fill = Shader.PropertyToID("_Fill");
	private const float MaxWobble = 0.03f;
	private const float WobblyRest = 0.2f;
	private const float MaxWobbleVelocity = 1.5f;

	private void Start()
	{
		unrotatedBounds = renderer.bounds;
		propertyBlock = new MaterialPropertyBlock();
	}

	private void Update()
	{
		UpdateWobble(Time.deltaTime);
		UpdateFill(Time.deltaTime);
		renderer.GetPropertyBlock(propertyBlock);
		propertyBlock.SetFloat(Shader_PotionX, potionX);
		propertyBlock.SetFloat(Shader_PotionZ, potionZ);
		// Example: fillAmount 0.5 and fillScale 0.5 give 0.25, which is kept; fillScale 0.3 would
		// give 0.15, which is raised to minFill 0.2.
		float value = Mathf.Max(minFill, fillAmount * fillScale);
		propertyBlock.SetFloat(Shader_Fill, value);
		renderer.SetPropertyBlock(propertyBlock);
	}

	/// <summary>
	/// Ratio of the current world half-height to the one at Start, clamped to 0–1. A renderer at
	/// half its starting half-height (0.25 against 0.5) gives 0.5.
	/// </summary>
	private void UpdateFill(float deltaTime)
	{
		float y = unrotatedBounds.extents.y;
		Bounds bounds = renderer.bounds;
		float min = bounds.extents.y;
		fillScale = Mathf.Clamp01(min / y);
	}

	/// <summary>
	/// Uses last frame's velocities for the new impulse, then measures fresh ones, so motion
	/// affects the wobble one frame late. The first measurement compares against default previous
	/// values.
	/// </summary>
	private void UpdateWobble(float deltaTime)
	{
		// Each frame amplitudes move 0.2·dt of the way toward zero, a slow decay.
		float t = deltaTime * 0.2f;
		potionXAdd = Mathf.Lerp(potionXAdd, 0f, t);
		potionZAdd = Mathf.Lerp(potionZAdd, 0f, t);
		float angularFrequency = Mathf.PI * 2f;
		time += deltaTime;
		// The sine runs at 1 Hz. Faster motion (speed sum clamped to 1–10) makes the smoothed
		// value track it more closely.
		sinewave = Mathf.Lerp(sinewave, Mathf.Sin(angularFrequency * time), deltaTime * Mathf.Clamp(velocity.magnitude + angularVelocity.magnitude, 1f, 10f));
		potionX = potionXAdd * sinewave;
		potionZ = potionZAdd * sinewave;
		// Per-frame impulse is capped at ±0.03, and the accumulated amplitude at ±1.5 just below.
		potionXAdd += Mathf.Clamp((velocity.x + velocity.y * 0.2f + angularVelocity.z + angularVelocity.y) * 0.03f, -MaxWobble, MaxWobble);
		potionZAdd += Mathf.Clamp((velocity.z + velocity.y * 0.2f + angularVelocity.x + angularVelocity.y) * 0.03f, -MaxWobble, MaxWobble);
		potionXAdd = Mathf.Clamp(potionXAdd, -MaxWobbleVelocity, MaxWobbleVelocity);
		potionZAdd = Mathf.Clamp(potionZAdd, -MaxWobbleVelocity, MaxWobbleVelocity);
		angularVelocity = GetAngularVelocity(previousRotation, transform.rotation);
		velocity = (previousPosition - transform.position) / deltaTime;
		previousRotation = transform.rotation;
		previousPosition = transform.position;
	}

	/// <summary>
	/// Turns the rotation between two frames into axis·angle per second. Example: 90° about Y in
	/// 0.1 s gives delta (0, 0.707, 0, 0.707), half-angle 0.785, speed 2·0.785/(0.707·0.1) ≈ 22.2,
	/// so y ≈ 15.7 rad/s, which is π/2 over 0.1.
	/// </summary>
	internal static Vector3 GetAngularVelocity(Quaternion foreLastFrameRotation, Quaternion lastFrameRotation)
	{
		Quaternion deltaRotation = lastFrameRotation * Quaternion.Inverse(foreLastFrameRotation);
		// Rotations with a half-angle below about 0.031 rad count as none; this also keeps
		// Sin(halfAngle) away from zero in the division.
		if (Mathf.Abs(deltaRotation.w) > 0.9995117f)
		{
			return new Vector3(0f, 0f, 0f);
		}
		float angularSpeed;
		// A negative w is the same rotation written the long way round; flipping the sign gives
		// the short-path angular velocity.
		if (deltaRotation.w < 0f)
		{
			float halfAngle = Mathf.Acos(-deltaRotation.w);
			angularSpeed = -2f * halfAngle / (Mathf.Sin(halfAngle) * Time.deltaTime);
		}
		else
		{
			float halfAngle = Mathf.Acos(deltaRotation.w);
			angularSpeed = 2f * halfAngle / (Mathf.Sin(halfAngle) * Time.deltaTime);
		}
		return new Vector3(deltaRotation.x * angularSpeed, deltaRotation.y * angularSpeed, deltaRotation.z * angularSpeed);
	}
}
