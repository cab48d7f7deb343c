/*
 * Enter and exit callbacks for both Water volumes and WaterMask areas, each passing the collider
 * involved, plus the owning GameObject.
 */
using UnityEngine;

public interface IWaterInteract
{
	void OnEnteredWater(Water water, Collider collider);

	void OnExitedWater(Water water, Collider collider);

	void OnEnteredWaterMask(WaterMask waterMask, Collider collider);

	void OnExitedWaterMask(WaterMask waterMask, Collider collider);

	GameObject GetGameObject();
}
