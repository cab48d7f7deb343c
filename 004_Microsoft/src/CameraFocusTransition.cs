using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public abstract class CameraFocusTransition : CameraFocus
{
    //Define a Duration for your camera to set back to the Gameplay Camera
    //Warning! If you have a moving target in your camera, this might not work
    public abstract float GetDuration();

    //We set the Gameplay Owner to Cinematic async so that the current camera focus fires off the OnUnfocus() function.
    public IEnumerator SetToCamera(IList<PlayerController> playerControllers, bool bUseDuration = true)
    {
        // A null or destroyed controller tests false and is skipped. The wait below still runs
        // even if no controller took the focus.
        for (int i = 0; i < playerControllers.Count; i++)
        {
            if (playerControllers[i])
            {
                playerControllers[i].SetOwnerCameraFocus(this, true);
            }
        }
    
        // When bUseDuration is false, the coroutine ends in the same frame the focus is set.
        if (bUseDuration)
        {
            yield return new WaitForSeconds(GetDuration());
        }
    }
}
