/*
 * Sends the list of unlocked key indexes over the network and switches each lock's scene objects,
 * particles and doors between locked and unlocked. The message writes a byte count, then one byte
 * per key, and reads them back in the same order into a cleared list. Each lock struct holds a
 * string key for lookup and applies its state in SetLocked.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class DreamCastleLockSystemDataMessage : IHawkMessage
{
	public List<byte> unlockedKeys = new List<byte>();

	public void Deserialize(HawkNetReader reader)
	{
		// Clearing first lets one message instance be read again without keeping old entries.
		unlockedKeys.Clear();
		byte count = reader.ReadByte();
		for (int i = 0; i < count; i++)
		{
			unlockedKeys.Add(reader.ReadByte());
		}
	}

	public void Serialize(HawkNetWriter writer)
	{
		// The count is a single byte, so the format carries up to 255 keys.
		byte value = (byte)unlockedKeys.Count;
		writer.Write(value);
		for (int i = 0; i < value; i++)
		{
			writer.Write(unlockedKeys[i]);
		}
	}
}

[System.Serializable]
public struct DreamCastleLockSystemData
{
	[SerializeField]
	private string key;

	[SerializeField]
	private GameObject[] showWhenLocked;

	[SerializeField]
	private GameObject[] showWhenUnlocked;

	[SerializeField]
	private Door[] doors;

	[SerializeField]
	private BaseParticle[] lockedParticles;

	[SerializeField]
	private BaseParticle[] unlockedParticles;

	/// <summary>
	/// Locking shows the locked objects, plays the locked particles, stops the unlocked ones and
	/// locks the doors; unlocking does the reverse. Null arrays and null entries are skipped.
	/// </summary>
	public void SetLocked(bool bLocked)
	{
		if (showWhenLocked != null)
		{
			foreach (GameObject gameObject in showWhenLocked)
			{
				if (gameObject)
				{
					gameObject.SetActive(bLocked);
				}
			}
		}
		if (showWhenUnlocked != null)
		{
			foreach (GameObject gameObject in showWhenUnlocked)
			{
				if (gameObject)
				{
					gameObject.SetActive(!bLocked);
				}
			}
		}
		if (bLocked)
		{
			if (lockedParticles != null)
			{
				foreach (BaseParticle baseParticle in lockedParticles)
				{
					if (baseParticle)
					{
						baseParticle.Play();
					}
				}
			}
			if (unlockedParticles != null)
			{
				foreach (BaseParticle baseParticle in unlockedParticles)
				{
					if (baseParticle)
					{
						baseParticle.Stop();
					}
				}
			}
		}
		else
		{
			if (lockedParticles != null)
			{
				foreach (BaseParticle baseParticle in lockedParticles)
				{
					if (baseParticle)
					{
						baseParticle.Stop();
					}
				}
			}
			if (unlockedParticles != null)
			{
				foreach (BaseParticle baseParticle in unlockedParticles)
				{
					if (baseParticle)
					{
						baseParticle.Play();
					}
				}
			}
		}
		if (doors != null)
		{
			if (bLocked)
			{
				foreach (Door door in doors)
				{
					if (door)
					{
						door.Lock();
					}
				}
			}
			else
			{
				foreach (Door door in doors)
				{
					if (door)
					{
						door.Unlock();
					}
				}
			}
		}
	}

	public string GetKey()
	{
		return key;
	}
}
