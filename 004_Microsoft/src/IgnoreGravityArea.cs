/*
 * Keeps this object's rigidbodies out of every gravity area, because IsAllowedInGravityArea always
 * returns false.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class IgnoreGravityArea : MonoBehaviour, IGravityAreaObjectCallback
{
	bool IGravityAreaObjectCallback.IsAllowedInGravityArea(BaseGravityArea gravityArea)
	{
		return false;
	}

	void IGravityAreaObjectCallback.OnEntered(BaseGravityArea gravityArea)
	{
	}

	void IGravityAreaObjectCallback.OnExited(BaseGravityArea gravityArea)
	{
	}
}
