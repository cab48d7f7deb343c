/*
 * Byte-sized cell content: empty (None) or one of two tokens.
 */
using UnityEngine;

public enum FourInRowToken : byte
{
	None,
	Token1,
	Token2
}
