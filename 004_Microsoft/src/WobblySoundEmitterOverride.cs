/*
 * Deactivates a set of sound emitters while the referenced camera trigger holds any gameplay
 * camera, and reactivates them when the last camera leaves. Start applies the current state first,
 * in case cameras are already inside, and then subscribes to the trigger's first-enter and
 * last-exit events.
 */
using System.Linq;
using UnityEngine;

public class WobblySoundEmitterOverride : MonoBehaviour
{
    [SerializeField] private WobblyAudioCameraTrigger trigger;
    [SerializeField] private WobblySoundEmitter[] disableWhenEmitterActive;

    private void Start()
    {
        if (trigger != null)
        {
            if (trigger.ContainsCameras())
                OnFirstCameraEntered(trigger.GetGameplayCameras().First());
            
            trigger.onFirstCameraEntered += OnFirstCameraEntered;
            trigger.onLastCameraExited += OnLastCameraExited;
        }
    }

    private void OnFirstCameraEntered(GameplayCamera gameplayCamera)
    {
         if (disableWhenEmitterActive != null)
         {
             foreach (WobblySoundEmitter e in disableWhenEmitterActive)
             {
                 if (e)
                 {
                     // Deactivating the object runs the emitter's OnDisable, which stops its
                     // sound.
                     e.gameObject.SetActive(false);
                 }
             }
         }
    }

    private void OnLastCameraExited(GameplayCamera gameplayCamera)
    {
        if (disableWhenEmitterActive != null)
        {
            foreach (WobblySoundEmitter e in disableWhenEmitterActive)
            {
                if (e)
                {
                    e.gameObject.SetActive(true);
                }
            }
        }
    }
}
