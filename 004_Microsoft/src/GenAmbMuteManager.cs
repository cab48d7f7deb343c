/*
 * Counts mute requests by handle and holds the FMOD "GenAmbMute" parameter at 1 while any request
 * is held, setting it back to 0 when the last one is released or the manager is destroyed.
 */
using System;
using System.Collections.Generic;
using FMODUnity;

[UnitySingleton(UnitySingletonAttribute.Type.Global, true)]
public class GenAmbMuteManager : UnitySingleton<GenAmbMuteManager>
{
	private List<object> muteHandles = new();

	public void Mute(object handle)
	{
		if (muteHandles.Count == 0)
		{
			Internal_Set(true);
		}

		// The same handle may be added twice and then needs two Unmute calls.
		muteHandles.Add(handle);
	}

	public void Unmute(object handle)
	{
		if (muteHandles.Count == 0)
			return;

		// An unknown handle leaves the count unchanged, so nothing is unmuted.
		muteHandles.Remove(handle);

		if (muteHandles.Count == 0)
		{
			Internal_Set(false);
		}
	}

	private void OnDestroy()
	{
		if (muteHandles.Count > 0)
		{
			Internal_Set(false);
		}
	}

	private void Internal_Set(bool bOn)
	{
		// Convert.ToSingle turns true into 1 and false into 0.
		RuntimeManager.StudioSystem.setParameterByName("GenAmbMute", Convert.ToSingle(bOn));
	}
}
