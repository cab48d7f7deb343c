/*
 * A single query reporting whether the player counts as non-moveable.
 */
using UnityEngine;

public interface IHandJointOverride
{
	bool IsPlayerNonMoveable();
}
