/*
 * Byte-sized arcade state: None, Lobby or Game, valued 0 to 2.
 */
using UnityEngine;

public enum ArcadeMode : byte
{
	None,
	Lobby,
	Game
}
