/*
 * Keeps a list of spare instances of one particle prefab for reuse. Pop returns the first instance
 * that is not playing, or null when none is free, and Push returns an instance to the list. Both
 * update lastAccessedTime, which ShouldDestroy uses to decide when the pool can be freed.
 */
using System.Collections.Generic;
using UnityEngine;

class ParticlePooledData
{
	private BaseParticle prefab;
	private float lastAccessedTime;
	private List<BaseParticle> pooled = new List<BaseParticle>();

	public ParticlePooledData(BaseParticle prefab)
	{
		this.prefab = prefab;
	}

	public BaseParticle Pop()
	{
		BaseParticle instance = null;

		// Try and find an instance not playing
		for (int i = 0; i < pooled.Count; i++)
		{
			if (!pooled[i].IsPlaying())
			{
				instance = pooled[i];
				this.pooled.RemoveAt(i);
				break;
			}
		}

		// Set even when no instance was found, so an empty Pop still counts as use.
		lastAccessedTime = Time.time;

		return instance;
	}

	public void Push(BaseParticle instance)
	{
		pooled.Add(instance);

		lastAccessedTime = Time.time;
	}

	public void Destroy()
	{
		for (int i = 0; i < pooled.Count; i++)
		{
			if (pooled[i])
			{
				Object.Destroy(pooled[i].gameObject);
			}
		}
		pooled.Clear();
	}

	#region Check
	public bool ShouldDestroy()
	{
		// True when nothing is pooled or the pool has gone unused for more than 10 seconds.
		return pooled.Count == 0 || (Time.time - lastAccessedTime) > 10.0f;
	}

	public int GetPooledParticlesCount()
	{
		return pooled.Count;
	}

	public string GetPrefabName()
	{
		return prefab.name;
	}

	public int GetID()
	{
		return prefab.GetInstanceID();
	}
	#endregion
}
