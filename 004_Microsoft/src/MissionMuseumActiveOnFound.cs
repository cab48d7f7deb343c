/*
 * When the museum requirement completes or un-completes, turns each assigned object on or off to
 * match, and plays the one-shot sound only on the first completion.
 */
using FMODUnity;
using UnityEngine;

public class MissionMuseumActiveOnFound : MissionMuseumRequiredBase {
	[SerializeField,EventRef] private string onCompleteSound = "event:/UI/UI_AddObjectToMuseum";
	[SerializeField] private GameObject[] objectsToSetActive;

	protected override void OnComplete(bool bComplete, bool bPreviouslyCompleted) {
		for(int i = 0 ; i < objectsToSetActive.Length ; i++) {
			if (objectsToSetActive[i]) {
				objectsToSetActive[i].SetActive(bComplete);
			}
		}

		if (!bPreviouslyCompleted && !string.IsNullOrEmpty(onCompleteSound)) {
			RuntimeManager.PlayOneShot(onCompleteSound, Vector3.zero);
		}
	}
}
