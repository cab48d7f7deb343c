/*
 * Scene ids: Invaild is -1, MainMenu 0, WobblyIsland 1 and Arcade_Lobby 100.
 */
using UnityEngine;

public enum LoadScene
{
	Invaild = -1,
	MainMenu,
	WobblyIsland,
	Arcade_Lobby = 100
}
