/*
 * Base for a selectable respawn choice that a RespawnSystem registers through SetRespawnSystem,
 * which also assigns its index. Until that happens, RespawnPlayer and the availability calls do
 * nothing. RespawnSystemPacket carries a list of option indices over the network.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public abstract class RespawnOption : MonoBehaviour
{
	[SerializeField]
	protected string title = "Default";
	[SerializeField]
	protected Sprite respawnSprite;

	protected RespawnSystem respawnSystem;
	protected int index;

	protected abstract void OnRespawnPlayer(BaseGamemode gamemode, PlayerController playerController);
	public abstract Vector3 GetRespawnPointPosition();

	public void RespawnPlayer(BaseGamemode gamemode, PlayerController playerController)
	{
		if (respawnSystem == null)
		{
			return; // Invalid
		}

		OnRespawnPlayer(gamemode, playerController);
	}

	public void MakeAvaliable(PlayerController playerController)
	{
		if (respawnSystem)
		{
			respawnSystem.MakeAvaliable(this, playerController);
		}
	}
	public void MakeUnavaliable(PlayerController playerController)
	{
		if (respawnSystem)
		{
			respawnSystem.MakeUnavaliable(this, playerController);
		}
	}

	public void SetRespawnSystem(int index, RespawnSystem respawnSystem)
	{
		this.index = index;
		this.respawnSystem = respawnSystem;
	}

	public string GetTitle()
	{
		return title;
	}
	public int GetIndex()
	{
		return index;
	}
	public Sprite GetRespawnSprite()
	{
		return respawnSprite;
	}
}

public class RespawnSystemPacket : IHawkMessage
{
	public List<int> options = new List<int>();

    public void Deserialize(HawkNetReader reader)
    {
		// Layout matches Serialize: one count byte, then one byte per option. Clearing first lets
		// a packet be read again without keeping old entries.
		byte numOptions = reader.ReadByte();
		options.Clear();

		options.Capacity = numOptions;
        for (int i = 0; i < numOptions; i++)
		{
			options.Add(reader.ReadByte());
		}
    }

    public void Serialize(HawkNetWriter writer)
    {
        // The count and each index are cast to single bytes, matching the reader, so values come
        // back in the range 0 to 255.
        writer.Write((byte)options.Count);
        for (int i = 0; i < options.Count; i++)
        {
            writer.Write((byte)options[i]);
        }
    }
}
