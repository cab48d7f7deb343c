/*
 * Four counter kinds, from Present at 0 to CandyCanes at 3.
 */
using UnityEngine;

public enum PromptCounterType
{
	Present,
	Snowman,
	ToxicWasteBarrelsFed,
	CandyCanes
}
