/*
 * Respawn list mode: show all available, or only the default and the latest.
 */
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

public enum RespawnSystemRespawnMode
{
	ShowAllAvaliable,
	ShowDefaultAndLatest
}
