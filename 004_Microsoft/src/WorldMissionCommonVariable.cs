/*
 * Names a mission variable and keeps its GUID both as a serialized string and as a parsed Guid.
 * OnAfterDeserialize reparses the string, and OnValidate replaces a missing or unparseable string
 * with a new GUID.
 */
using System;
using UnityEngine;
using HawkNetworking;

[Serializable]
public class WorldMissionCommonVariable : ISerializationCallbackReceiver
{
	public string name; // Readable name
	[HawkReadOnly]
	public string guid;

	private Guid _guid;

	public void OnAfterDeserialize()
	{
		Guid.TryParse(guid, out _guid);
	}

	public void OnBeforeSerialize()
	{
	}

	public void OnValidate()
	{
		Guid testGuid;

		if (string.IsNullOrEmpty(guid) || !Guid.TryParse(guid, out testGuid))
		{
			GenerateNewId();
		}
	}

	/// <summary>
	/// Sets both forms together so the string and the parsed Guid always match.
	/// </summary>
	public void GenerateNewId()
    {
        _guid = Guid.NewGuid();
        guid = _guid.ToString();
    }

    public Guid GetGuid()
    {
        return _guid;
    }
}
