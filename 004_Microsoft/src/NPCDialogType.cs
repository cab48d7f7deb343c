/*
 * Dialog kind: None, Normal or Interrupt, valued 0 to 2.
 */
using UnityEngine;

public enum NPCDialogType
{
	None,
	Normal,
	Interrupt
}
