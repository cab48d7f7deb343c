/*
 * Lets a client pay to start a treasure job at a chosen difficulty. The client sends its player's
 * network ID and the difficulty to the server. The server looks up that difficulty's settings,
 * starts the job, charges the cost and hands the settings to the new mission. CanAfford checks a
 * player's money against a difficulty's cost.
 */
using System;
using HawkNetworking;
using UnityEngine;

[Serializable]
public class TreasureDifficultySettings
{
	/// <summary>
	/// Money charged when the job starts; zero makes the job always affordable.
	/// </summary>
	public int cost;

	public float detectionRadius = 30f;

	[Range(0f, 1f)]
	public float artifactChance = 0.1f;
}
public class TreasureJobDispensor : JobDispensor<TreasureJobMission>
{
	private byte RPC_SERVER_REQUEST_TREASURE_JOB;

	[SerializeField]
	private TreasureDifficultySettings easySettings;

	[SerializeField]
	private TreasureDifficultySettings mediumSettings;

	[SerializeField]
	private TreasureDifficultySettings hardSettings;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_SERVER_REQUEST_TREASURE_JOB = networkObject.RegisterRPC(ServerRequestTreasureJob);
	}

	public void ClientRequestTreasureJob(PlayerController playerController, TreasureDifficulty treasureDifficulty)
	{
		if (networkObject != null)
		{
			// Sent only to the server; ServerRequestTreasureJob reads the ID and the difficulty
			// byte back in this order.
			networkObject.SendRPC(RPC_SERVER_REQUEST_TREASURE_JOB, HawkNetworking.RPCRecievers.Server, playerController.networkObject.GetNetworkID(), (byte)treasureDifficulty);
		}
	}

	private void ServerRequestTreasureJob(HawkNetReader reader, HawkRPCInfo info)
	{
		PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		TreasureDifficulty treasureDifficulty = (TreasureDifficulty)reader.ReadByte();
		// An unknown difficulty gives null settings, and no job is started.
		TreasureDifficultySettings treasureSettings = GetTreasureSettings(treasureDifficulty);
		if (treasureSettings != null)
		{
			StartJob(playerControllerByNetworkID, delegate(JobMission x)
			{
				TreasureJobMission treasureJobMission = x as TreasureJobMission;
				if (treasureJobMission)
				{
					PlayerControllerEmployment playerControllerEmployment = playerControllerByNetworkID.GetPlayerControllerEmployment();
					if (playerControllerEmployment)
					{
						// Cost is charged inside the start callback, so only once a
						// TreasureJobMission has actually been created.
						playerControllerEmployment.UpdateMoney(-treasureSettings.cost);
					}
					treasureJobMission.SetTreasureSettings(treasureDifficulty, treasureSettings);
				}
			});
		}
	}

	public TreasureDifficultySettings GetTreasureSettings(TreasureDifficulty difficulty)
	{
		return difficulty switch
		{
			TreasureDifficulty.Easy => easySettings, 
			TreasureDifficulty.Medium => mediumSettings, 
			TreasureDifficulty.Hard => hardSettings, 
			_ => null, 
		};
	}

	public bool CanAfford(PlayerController playerController, TreasureDifficulty difficulty)
	{
		PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
		if (playerControllerEmployment)
		{
			TreasureDifficultySettings treasureSettings = GetTreasureSettings(difficulty);
			if (treasureSettings != null)
			{
				if (treasureSettings.cost == 0)
				{
					return true;
				}
				// Example: 50 money against cost 50 is affordable; 49 is not.
				return playerControllerEmployment.GetLocalMoney() - treasureSettings.cost >= 0;
			}
		}
		return false;
	}
}
