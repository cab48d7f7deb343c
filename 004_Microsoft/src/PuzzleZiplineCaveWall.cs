/*
 * Cycles through a list of wall GameObjects. On the server, ServerNextWall increments currentIndex
 * and broadcasts it as a byte; each receiver then shows only that wall and plays its change sound
 * and particle. IsNextWallAvaliable runs the same two checks without changing anything, so callers
 * can test before advancing.
 */
using System;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[Serializable]
public class PuzzleZiplineCaveWallData
{
	public GameObject wallGameObject;

	[SerializeField]
	[EventRef]
	public string wallChangeSound;

	public BaseParticle particle;
}
public class PuzzleZiplineCaveWall : HawkNetworkBehaviour
{
	private byte RPC_CLIENT_SET_WALL_INDEX;

	[SerializeField]
	private PuzzleZiplineCaveWallData[] walls;

	[SerializeField]
	private SoundRoomData soundRoomData;

	private int currentIndex;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_WALL_INDEX = networkObject.RegisterRPC(ClientSetWallIndex);
	}

	public bool ServerNextWall()
	{
		// Advancing stops at the last wall: with three walls, indices 0 to 2 are reachable and a
		// call at index 2 returns false.
		if (currentIndex + 1 >= walls.Length)
		{
			return false;
		}
		if (networkObject == null || !networkObject.IsServer())
		{
			return false;
		}
		currentIndex++;
		networkObject.SendRPC(RPC_CLIENT_SET_WALL_INDEX, true, RPCRecievers.All, (byte)currentIndex);
		return true;
	}

	public bool IsNextWallAvaliable()
	{
		if (currentIndex + 1 >= walls.Length)
		{
			return false;
		}
		if (networkObject == null || !networkObject.IsServer())
		{
			return false;
		}
		return true;
	}

	private void SetWallIndex_Internal(int index)
	{
		// Out-of-range indices leave every wall as it is.
		if (index < 0 || index >= walls.Length)
		{
			return;
		}
		for (int i = 0; i < walls.Length; i++)
		{
			if (walls[i].wallGameObject)
			{
				walls[i].wallGameObject.SetActive(false);
			}
		}
		GameObject wallGameObject = walls[index].wallGameObject;
		if (wallGameObject)
		{
			wallGameObject.SetActive(true);
			if (!string.IsNullOrEmpty(walls[index].wallChangeSound))
			{
				WobblySoundRoomManager.PlayOneShot(soundRoomData, walls[index].wallChangeSound, wallGameObject.transform.position);
			}
		}
		BaseParticle particle = walls[index].particle;
		if (particle)
		{
			particle.Play();
		}
	}

	private void ClientSetWallIndex(HawkNetReader reader, HawkRPCInfo info)
	{
		// Only RPCs sent by the host are applied.
		if (info.sender.IsHost)
		{
			byte index = reader.ReadByte();
			SetWallIndex_Internal(index);
		}
	}
}
