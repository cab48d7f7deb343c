using System;
using UnityEngine;

[System.Serializable]
public class WorldMissionSaveData : ISerializationCallbackReceiver
{
	public bool bMissionStarted = false;

	public virtual void OnAfterDeserialize()
	{
	}

	public virtual void OnBeforeSerialize()
	{
	}

	/// <summary>
	/// One bit per local player id; all bits set means every player starts with the to-do active.
	/// </summary>
	public int playersMissionTodoActiveMask = int.MaxValue;
}
