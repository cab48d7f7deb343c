/*
 * Exposes a single DestroyGameObject call for implementers to handle.
 */
using UnityEngine;

public interface IDestoryGameObject
{
	void DestroyGameObject();
}
