/*
 * Byte-sized house mode: None, Construction or Destruction, valued 0 to 2.
 */
using UnityEngine;

public enum ConstructionHouseMode : byte
{
	None,
	Construction,
	Destruction
}
