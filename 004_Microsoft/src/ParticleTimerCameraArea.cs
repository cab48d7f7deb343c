/*
 * Keeps timed particle effects paused until a gameplay camera is inside this object's area, and
 * pauses them again when the last camera leaves. A WobblyAudioCameraTrigger on the same object
 * supplies the cameras. Network start pauses every timer, resumes them if cameras are already
 * present, and then subscribes to the enter and exit events.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class ParticleTimerCameraArea : HawkNetworking.HawkNetworkSubBehaviour
{
    [SerializeField]
    private BaseParticlePlayTimer[] timerParticles;

    protected override void OnValidate()
    {
        base.OnValidate();
        // Adds the camera trigger in the editor if it is absent, so network start can find it.
        if (!GetComponent<WobblyAudioCameraTrigger>())
        {
            gameObject.AddComponent<WobblyAudioCameraTrigger>();
        }
    }

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        //Pause playing, this is done to make sure we wait for a GameplayCamera to enable us.
        if (timerParticles != null)
        {
            for (int index = 0; index < timerParticles.Length; ++index)
            {
                if (timerParticles[index])
                {
                    timerParticles[index].SetIsPlaying(false);
                }
            }
        }

        WobblyAudioCameraTrigger wobblyAudioCameraTrigger = GetComponent<WobblyAudioCameraTrigger>();
        if (wobblyAudioCameraTrigger)
        {
            HashSet<GameplayCamera> gameplayCameras = wobblyAudioCameraTrigger.GetGameplayCameras();
            // Cameras that are already inside at start raise no first-entry event, so playback
            // resumes here using any one of them. The set has no defined order, and the handler
            // ignores which camera it receives.
            if (gameplayCameras.Count > 0)
            {
                OnFirstCameraEntered(gameplayCameras.First());
            }

            wobblyAudioCameraTrigger.onFirstCameraEntered += OnFirstCameraEntered;
            wobblyAudioCameraTrigger.onLastCameraExited += OnLastCameraExited;
        }
    }

    private void OnFirstCameraEntered(GameplayCamera gameplayCamera)
    {
        if (timerParticles != null)
        {
            for (int index = 0; index < timerParticles.Length; ++index)
            {
                if (timerParticles[index])
                {
                    timerParticles[index].SetIsPlaying(true);
                }
            }
        }
    }

    private void OnLastCameraExited(GameplayCamera gameplayCamera)
    {
        if (timerParticles != null)
        {
            for (int index = 0; index < timerParticles.Length; ++index)
            {
                // Null entries in the array are skipped here, as in the other loops.
                if (timerParticles[index])
                {
                    timerParticles[index].SetIsPlaying(false);
                }
            }
        }
    }
}
