/*
 * Rumble either plays once (Oneshot) or repeats (Loop).
 */
using Rewired;

public enum PlayerRumbleMode
{
	Oneshot,
	Loop
}
