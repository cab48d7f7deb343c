/*
 * Notifications for when physics colliders are enabled or disabled, plus the owning GameObject.
 */
using UnityEngine;

public interface IPhysicsCullingCallback
{
	void OnPhysicsCollidersEnabled();

	void OnPhysicsCollidersDisabled();

	GameObject GetGameObject();
}
