/*
 * Attach targets as bit values; AttachChest implicitly takes 2, and AttachAll is int.MaxValue.
 */
using UnityEngine;

public enum AttachType
{
	AttachHip = 1,
	AttachChest,
	AttachHead = 4,
	AttachAll = 2147483647
}
