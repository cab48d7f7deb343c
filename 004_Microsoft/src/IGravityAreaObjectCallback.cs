/*
 * Enter and exit hooks for gravity areas, plus a query on whether entry is allowed.
 */
using UnityEngine;

public interface IGravityAreaObjectCallback
{
	void OnEntered(BaseGravityArea gravityArea);

	void OnExited(BaseGravityArea gravityArea);

	bool IsAllowedInGravityArea(BaseGravityArea gravityArea);
}
