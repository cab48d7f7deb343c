/*
 * Paired hooks for before and after minimap creation.
 */
using UnityEngine;

public interface IMinimapCreatorCallback
{
	void OnPreMinimapCreate();

	void OnPostMinimapCreate();
}
