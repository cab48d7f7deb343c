/*
 * Pressing T toggles one FMOD event instance. The first press creates it through
 * WobblySoundRoomManager for the chosen sound room, places it at this object and starts it. The
 * next press stops it with the configured stop mode, releases it and clears the handle.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

public class TestFMODBug : MonoBehaviour {

	[SerializeField]
	[EventRef]
	private string eventString;

	[SerializeField]
	private STOP_MODE stopMode;

	[SerializeField]
	private SoundRoom soundRoom;

	private EventInstance instance;

	private bool bActive;
	
	private void Update() {
		if (Input.GetKeyDown(KeyCode.T)) {
			if (bActive) {
				if (instance.isValid()) {
					instance.stop(stopMode);
					WobblySoundRoomManager.ReleaseInstance(soundRoom, instance);
					instance.clearHandle();
					bActive = false;
				}
			} else if (!instance.isValid() && !string.IsNullOrEmpty(eventString)) {
				instance = WobblySoundRoomManager.CreateInstance(soundRoom, eventString, 1f);
				instance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
				instance.start();
				bActive = true;
			}
		}
	}

}
