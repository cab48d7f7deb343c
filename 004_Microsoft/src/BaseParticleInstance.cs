/*
 * Wraps one particle prefab and a spawn point so a component can either fire a one-shot effect
 * through the ParticleManager singleton or hold its own pooled instance. Pop takes an instance
 * from the manager and parents it to the spawn transform, Play and Stop drive it, and Push or
 * StopAndClear hand it back. Only one held instance exists at a time, so each Pop must be matched
 * by a Push.
 */
using System;
using UnityEngine;

[Serializable]
public class BaseParticleInstance
{
	public Transform spawnTransform;
	public BaseParticle particlePrefab;
	[NonSerialized]
	private BaseParticle instance = null;

	public void PopPlayPush(SoundRoom soundRoom = SoundRoom.None)
	{
		// Fires and forgets a copy at the spawn point's current world pose; the held instance is
		// not touched, and nothing plays while the spawn object is inactive.
		if (spawnTransform && spawnTransform.gameObject.activeInHierarchy && particlePrefab)
		{
			UnitySingleton<ParticleManager>.Instance.PopPlayPush(particlePrefab, spawnTransform.position, spawnTransform.rotation, 1.0f, soundRoom);
		}
	}

	public void SetPlaying(bool bPlaying)
	{
		if (bPlaying)
		{
			Play();
		}
		else
		{
			Stop();
		}
	}

	public BaseParticle Pop()
	{
		// A second Pop without a Push logs an error and returns the existing instance instead of
		// taking another from the pool.
		if (instance)
		{
			Debug.LogError("Particle already exists, You need to Push");
			return instance;
		}

		instance = UnitySingleton<ParticleManager>.Instance.Pop(particlePrefab, SoundRoom.None);
		if (instance)
		{
			// Parenting and zeroing the local pose makes the effect follow the spawn transform
			// exactly.
			instance.transform.parent = spawnTransform;
			instance.transform.localPosition = Vector3.zero;
			instance.transform.localRotation = Quaternion.identity;
		}

		return instance;
	}

	public void Push()
	{
		if (!instance) { return; }

		// The reference is cleared even when the manager is already gone, so a later Play will Pop
		// a fresh instance.
		if (UnitySingleton<ParticleManager>.InstanceExists)
		{
			UnitySingleton<ParticleManager>.GetRawInstance().Push(particlePrefab, instance);
		}
		instance = null;
	}

	public void Play()
	{
		if (!instance)
		{
			instance = Pop();
		}

		if (instance)
		{
			instance.Play();
		}
	}

	public void Stop()
	{
		if (instance)
		{
			instance.Stop();
		}
	}

	public void StopAndClear()
	{
		if (instance)
		{
			instance.Stop();
			Push();
		}
	}
}
