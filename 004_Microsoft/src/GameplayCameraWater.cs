/*
 * Each frame, checks a 1-radius sphere at the camera against the Water layer. While the camera is
 * targeting, it keeps the data of a Water whose anchor is at or above the camera's height,
 * allowing a small offset, unless a WaterMask is hit. Changes to that data start or stop an
 * underwater ambience heard only by this camera's FMOD listener. GetWaterPostProcessing exposes
 * the water's profile, which the post-processing component reads. The ambience event is the
 * split-screen version when more than one gameplay camera exists; this is checked on Awake and
 * again whenever a camera is assigned.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class GameplayCameraWater : MonoBehaviour
{
    const float SphereCastRadius = 1f;
    const float WaterOffset = 0.05f;

    [SerializeField]
    [EventRef]
    string underwaterSinglePlayerSound = "event:/Ambience/Amb_2D_Underwater";

    [SerializeField]
    [EventRef]
    string underwaterSplitScreenSound = "event:/Ambience/Amb_2D_Underwater_Splitscreen";

    string underwaterSound;

    int waterCollideMask;

    GameplayCamera gameplayCamera;

    WaterDataScriptableObject currentWaterData;

    /// <summary>
    /// The non-alloc query fills at most five overlaps; extra hits are ignored.
    /// </summary>
    Collider[] overlaps = new Collider[5];

    EventInstance underwaterEvent;

    void Awake()
    {
        waterCollideMask = LayerMask.GetMask("Water");
        gameplayCamera = GetComponent<GameplayCamera>();

        CheckSplitscreen();
    }

    void OnEnable()
    {
        if (GameplayCameraManager.Instance)
        {
            GameplayCameraManager.Instance.onCameraAssigned.AddCallback(OnCameraAssigned);
        }
    }

    void OnDisable()
    {
        if (GameplayCameraManager.Instance)
        {
            GameplayCameraManager.Instance.onCameraAssigned.RemoveCallback(OnCameraAssigned);
        }
    }

    void Update()
    {
        if (!gameplayCamera)
        {
            return;
        }

        int count = Physics.OverlapSphereNonAlloc(transform.position, SphereCastRadius, overlaps, waterCollideMask, QueryTriggerInteraction.Collide);

        WaterDataScriptableObject waterData = null;
        // When the camera is not targeting, waterData stays null, which counts as leaving the
        // water.
        if (gameplayCamera.IsTargeting())
        {
            for (int i = 0; i < count; ++i)
            {
                // A WaterMask hit clears any match found earlier and ends the scan, so masked
                // areas never count as underwater.
                if (overlaps[i].GetComponentElseParent<WaterMask>())
                {
                    waterData = null;
                    break;
                }

                // A later matching Water overwrites an earlier one, so the last match in overlap
                // order wins.
                Water water = overlaps[i].GetComponentElseParent<Water>();
                if (water)
                {
                    Transform anchor = overlaps[i].transform;
                    if (water && water.GetWaterAnchorTransform())
                    {
                        anchor = water.GetWaterAnchorTransform();
                    }

                    if (anchor)
                    {
                        // Example: with the anchor at y 10 and the camera at 10.03, 10 - 10.03 +
                        // 0.05 = 0.02, which counts as underwater. With the camera at 10.06 the
                        // result is -0.01, which does not.
                        if (anchor.position.y - transform.position.y + WaterOffset >= 0f)
                        {
                            waterData = water.GetWaterDataScriptableObject();
                        }
                    }
                    else
                    {
                        Debug.LogError("Something went wrong", water.gameObject);
                    }
                }
            }
        }

        SetWaterData(waterData);
    }

    void OnDestroy()
    {
        if (underwaterEvent.isValid())
        {
            underwaterEvent.stop(STOP_MODE.IMMEDIATE);
            underwaterEvent.release();
            underwaterEvent.clearHandle();
        }
    }

    void CheckSplitscreen()
    {
        if (GameplayCameraManager.Instance.Count() > 1)
        {
            underwaterSound = underwaterSplitScreenSound;
        }
        else
        {
            underwaterSound = underwaterSinglePlayerSound;
        }
    }

    void OnCameraAssigned(GameplayCamera gameplayCamera)
    {
        CheckSplitscreen();
    }

    void OnCameraUnassigned(GameplayCamera gameplayCamera)
    {
        CheckSplitscreen();
    }

    void SetWaterData(WaterDataScriptableObject currentWaterData)
    {
        // Stops sound from being retriggered every frame; only a change of water data gets past
        // this point.
        if (this.currentWaterData == currentWaterData || !gameplayCamera)
        {
            return;
        }

        // Stored before the listener check, so without a listener the water state still updates
        // (and post-processing follows it) but no sound plays.
        this.currentWaterData = currentWaterData;

        StudioListener listener = gameplayCamera.GetStudioListener();
        if (listener)
        {
            if (currentWaterData != null)
            {
                if (!underwaterEvent.isValid())
                {
                    underwaterEvent = RuntimeManager.CreateInstance(underwaterSound);
                    // One bit per listener. Example: listener number 1 gives mask 2, so only that
                    // player's listener hears the event.
                    underwaterEvent.setListenerMask(1u << listener.ListenerNumber);
                    underwaterEvent.start();
                }
            }
            else
            {
                if (underwaterEvent.isValid())
                {
                    // Triggering the cue lets the event play out past its sustain point rather
                    // than being cut off. The handle is then released and cleared so the next
                    // entry creates a new instance.
                    underwaterEvent.triggerCue();
                    underwaterEvent.release();
                    underwaterEvent.clearHandle();
                }
            }
        }
    }

    public PostProcessingProfileData GetWaterPostProcessing()
    {
        // Returns null when not in water, which makes the post-processing component fall back to
        // its default profile.
        if (!currentWaterData)
        {
            return null;
        }
        return currentWaterData.GetPostProcessingData();
    }
}
