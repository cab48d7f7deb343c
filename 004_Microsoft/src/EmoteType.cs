/*
 * Byte-sized emote choice, from None at 0 through DoubleWave at 3.
 */
using UnityEngine;

public enum EmoteType : byte
{
	None,
	Wave,
	Clap,
	DoubleWave
}
