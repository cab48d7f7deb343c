/*
 * Basic UI visibility contract: query, show, hide and toggle.
 */
using UnityEngine;

public interface IUIElement
{
	bool IsShowing();

	void Show();

	void Hide();

	void Toggle();
}
