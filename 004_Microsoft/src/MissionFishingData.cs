/*
 * Keeps a catch counter for each fish, keyed by asset id. caughtDatas is the list Unity
 * serializes, and caughtDataDic is a lookup over the same objects. The lookup is rebuilt after
 * each deserialize and grows with the list on each first catch. A fish that was never caught has
 * no entry, so lookups return null rather than a zero count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class FishingCaughtData
{
	public string assetid;
	public int caughtCount;
}

[Serializable]
public class MissionFishingData : WorldMissionSaveData
{
	[SerializeField]
	private List<FishingCaughtData> caughtDatas = new List<FishingCaughtData>();
	/// <summary>
	/// This is not serialized, so it is empty after a load until OnAfterDeserialize refills it from
	/// caughtDatas.
	/// </summary>
	private Dictionary<string, FishingCaughtData> caughtDataDic = new Dictionary<string, FishingCaughtData>();

	public bool HasCaughtFish(string assetid)
	{
		FishingCaughtData data = GetCaughtData(assetid);
		return data != null && data.caughtCount > 0;
	}
	public FishingCaughtData GetCaughtData(string assetid)
	{
		if(caughtDataDic.TryGetValue(assetid, out var result))
		{
			return result;
		}
		return null;
	}
	public void IncrementCaughtCount(string assetid)
	{
		FishingCaughtData caughtData = null;
		if(!caughtDataDic.TryGetValue(assetid, out caughtData))
		{
			caughtData = new FishingCaughtData();
			caughtData.assetid = assetid;
			caughtDatas.Add(caughtData);
			caughtDataDic.Add(assetid, caughtData);
		}
		caughtData.caughtCount++;
	}

	public override void OnAfterDeserialize()
	{
		base.OnAfterDeserialize();

		UpdateCaughtDic();
	}
	public override void OnBeforeSerialize()
	{
		base.OnBeforeSerialize();
	}

	void UpdateCaughtDic()
	{
		caughtDataDic.Clear();
		for(int i = 0; i < caughtDatas.Count; i++)
		{
			// If the saved list holds an asset id twice, the first entry wins, and later ones stay
			// in the list but can't be reached by lookup.
			if(!caughtDataDic.ContainsKey(caughtDatas[i].assetid))
				caughtDataDic.Add(caughtDatas[i].assetid, caughtDatas[i]);
		}
	}
}
