/*
 * Common base type that lets dialog and question assets be referenced interchangeably.
 */
using UnityEngine;

public abstract class MissionDialogBaseScriptableObject : ScriptableObject
{
	protected MissionDialogBaseScriptableObject() {}
}
