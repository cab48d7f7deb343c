/*
 * Face state, with Normal at 0 and CloseEyes at 1.
 */
using UnityEngine;

public enum CharacterFaceState
{
	Normal,
	CloseEyes
}
