/*
 * Marks the spawned falling block so PuzzleFallingFloor ignores collisions with it.
 */
using UnityEngine;

public class PuzzleFallingFloorDynamic : DynamicObject
{
}
