/*
 * Lets a FenceBatcher be read and assigned on an object, and adds a batchable check.
 */
using UnityEngine;

public interface IFenceBatchable
{
	FenceBatcher GetFenceBatcher();

	void SetFenceBatcher(FenceBatcher fenceBatcher);

	GameObject GetGameObject();

	bool IsFenceBatchable();
}
