using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class DreamCastleLockSystemDataMessage : IHawkMessage
{
	public List<byte> unlockedKeys = new List<byte>();

	public void Deserialize(HawkNetReader reader)
	{
		unlockedKeys.Clear();
		// The count is one byte, so at most 255 keys fit in one message.
		byte b = reader.ReadByte();
		for (int i = 0; i < b; i++)
		{
			unlockedKeys.Add(reader.ReadByte());
		}
	}

	public void Serialize(HawkNetWriter writer)
	{
		// Counts above 255 wrap, so a larger list would be sent truncated and misread.
		byte value = (byte)unlockedKeys.Count;
		writer.Write(value);
		for (int i = 0; i < value; i++)
		{
			writer.Write(unlockedKeys[i]);
		}
	}
}

/// <summary>
/// Scene wiring for one lock key: objects, doors and particles flipped between locked and unlocked.
/// </summary>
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
	/// Null arrays and destroyed entries are skipped. The same call works in both directions, so it
	/// can be reapplied at any time.
	/// </summary>
	public void SetLocked(bool bLocked)
	{
		if (showWhenLocked != null)
		{
			GameObject[] array = showWhenLocked;
			for (int i = 0; i < array.Length; i++)
			{
				GameObject gameObject = array[i];
				if (gameObject)
				{
					gameObject.SetActive(bLocked);
				}
			}
		}
		if (showWhenUnlocked != null)
		{
			GameObject[] array = showWhenUnlocked;
			for (int i = 0; i < array.Length; i++)
			{
				GameObject gameObject2 = array[i];
				if (gameObject2)
				{
					gameObject2.SetActive(!bLocked);
				}
			}
		}
		if (bLocked)
		{
			if (lockedParticles != null)
			{
				BaseParticle[] array2 = lockedParticles;
				for (int j = 0; j < array2.Length; j++)
				{
					BaseParticle baseParticle = array2[j];
					if (baseParticle)
					{
						baseParticle.Play();
					}
				}
			}
			if (unlockedParticles != null)
			{
				BaseParticle[] array2 = unlockedParticles;
				for (int j = 0; j < array2.Length; j++)
				{
					BaseParticle baseParticle2 = array2[j];
					if (baseParticle2)
					{
						baseParticle2.Stop();
					}
				}
			}
		}
		else
		{
			if (lockedParticles != null)
			{
				BaseParticle[] array2 = lockedParticles;
				for (int j = 0; j < array2.Length; j++)
				{
					BaseParticle baseParticle3 = array2[j];
					if (baseParticle3)
					{
						baseParticle3.Stop();
					}
				}
			}
			if (unlockedParticles != null)
			{
				BaseParticle[] array2 = unlockedParticles;
				for (int j = 0; j < array2.Length; j++)
				{
					BaseParticle baseParticle4 = array2[j];
					if (baseParticle4)
					{
						baseParticle4.Play();
					}
				}
			}
		}
		if (doors != null)
		{
			if (bLocked)
			{
				Door[] array3 = doors;
				foreach (Door door in array3)
				{
					if (door)
					{
						door.Lock();
					}
				}
			}
			else
			{
				Door[] array3 = doors;
				foreach (Door door2 in array3)
				{
					if (door2)
					{
						door2.Unlock();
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
