/*
 * Dialog line tone, with Normal at 0 and Angry at 1.
 */
using UnityEngine;

public enum NPCDialogLineType
{
	Normal,
	Angry
}
