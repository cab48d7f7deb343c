using UnityEngine;
using HawkNetworking;

/// <summary>
/// Zig zag motion on the parachute
/// </summary>
public class WeatherResearchParachuteZigZag : WeatherResearchParachuteOpenOnAwake
{
	private const float MaxSpeed = 10f;
	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (networkObject.IsServer())
		{
			// Random.value is 0 to 1 on each axis, so the start speed is up to about 14 (10 times
			// the square root of 2) and always heads into positive X and Z.
			rigidbody.velocity = new Vector3( Random.value, 0, Random.value ) * MaxSpeed;
		}
	}

	protected override bool SimulateFallingPhysicsRotationOverride(out Quaternion targetRotation, Rigidbody rigidbody)
	{
		//net hydrogen physics is a meme, so don't bother lerping for movement, it jutters too much
		//lerp the rotation since people can't see it teleport. That's bad
		Vector3 newVelocity = rigidbody.velocity;
		// LookRotation needs a non-zero direction; near zero velocity keeps the current rotation.
		if (newVelocity.sqrMagnitude > 0.00001f)
		{
			targetRotation = Quaternion.LookRotation(newVelocity, Vector3.up);
		}
		else
		{
			targetRotation = rigidbody.rotation;
		}

		return true;
	}

	protected override void SimulatePhysicsOverride(Rigidbody rigidbody, ref Vector3 velocity)
	{
		//Manually rotate around so it interacts with the world if it hits something
		velocity = Quaternion.AngleAxis(Time.fixedDeltaTime * 15f, Vector3.up) * velocity;

		float speed = velocity.magnitude;

		//Lerp back to max speed
		speed = Mathf.Lerp(speed, MaxSpeed, Time.fixedDeltaTime * 3f);
		velocity = velocity.normalized * speed;
	}
}
