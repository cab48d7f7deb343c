/*
 * A UI element whose interactability can also be switched.
 */
using UnityEngine;

public interface IUICanvas : IUIElement
{
	void SetInteractable(bool bInteractable);
}
