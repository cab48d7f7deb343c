using Rewired;


using FMODUnity;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Telescope view: the look axis pans a world rect, sky and stars follow the day/night cycle, and
/// fog follows the render fog distance.
/// </summary>
public class UIPlayerBasedEffectsTelescope : UIPlayerBasedCanvas
{
    /* Variables */

    [SerializeField] private Vector2 worldBounds = new Vector2(1920, 1080);
    [SerializeField] private RectTransform worldObject       = null;
    [SerializeField] private Image         backgroundImage   = null;
    [SerializeField] private Image         fogImage          = null;
    [SerializeField] private GameObject    objectsParent     = null;
    [SerializeField] private RawImage      starsImage        = null;
    [SerializeField] private RectTransform missionPoint      = null;

    [SerializeField][EventRef] private string startLookingSound = "event:/Objects/Objects_2D_Telescope_StartLooking";
    [SerializeField][EventRef] private string stopLookingSound  = "event:/Objects/Objects_2D_Telescope_StopLooking";
    [SerializeField][EventRef] private string lookingSound = "event:/Objects/Objects_2D_Telescope_Movement_Loop";

    [SerializeField][EventRef] private string missionSound = null;

    private const float Senitivity = 1000;
    private Image[] objectImages = new Image[0];
    private DayNightCycle dayNightCycle;

    private FMOD.Studio.EventInstance lookingInstance;
    private FMOD.Studio.EventInstance missionInstance;

    private float visiblity = 0;

    /* Functions */

    protected override void Awake()
    {
        base.Awake();

        //Telescope Object
        if(objectsParent)
        {
            objectImages = objectsParent.GetComponentsInChildren<Image>();
        }

        RectTransform rectTransform = GetComponent<RectTransform>();
        // Despite its name, this is the full rect size. Subtracting it shrinks the bounds, for
        // example 1920x1080 minus a 1920x1080 rect gives 0x0.
        Vector2 halfSize = new Vector2(rectTransform.rect.width, rectTransform.rect.height);
        worldBounds = worldBounds - halfSize;
    }

    private void OnDestroy()
    {
        if(lookingInstance.isValid())
        {
            lookingInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            lookingInstance.release();
        }

        if(missionInstance.isValid())
        {
            missionInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            missionInstance.release();
        }
    }

    public override void Show()
    {
        // Guard so a repeated Show does not start the looping sounds again.
        if(IsShowing())
        {
            return;
        }

        base.Show();

        SetGameplayInputEnabled(false);

        //Cache Day Night Cycle
        dayNightCycle = DayNightCycle.Instance;

        //Reset Cached World Position
        if(worldObject)
        {
            worldObject.localPosition = Vector3.zero;
        }

        //Sound
        if(!string.IsNullOrEmpty(startLookingSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(startLookingSound);
        }

        if(!lookingInstance.isValid())
        {
            lookingInstance = FMODUnity.RuntimeManager.CreateInstance(lookingSound);
            lookingInstance.start();
        }

        if(!missionInstance.isValid() && !string.IsNullOrEmpty(missionSound))
        {
            missionInstance = FMODUnity.RuntimeManager.CreateInstance(missionSound);
            missionInstance.start();
        }
    }

    public override void Hide()
    {
        if(!IsShowing())
        {
            return;
        }

        base.Hide();

        SetGameplayInputEnabled(true);

        //Sound
        if(!string.IsNullOrEmpty(stopLookingSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(stopLookingSound);
        }

        if(lookingInstance.isValid())
        {
            lookingInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            lookingInstance.release();
            lookingInstance.clearHandle();
        }

        if(missionInstance.isValid())
        {
            missionInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            missionInstance.release();
            missionInstance.clearHandle();
        }
    }

    private void Update()
    {
        //Look Position
        if(worldObject)
        {
            Player rewiredPlayer = GetRewiredPlayer();
            if(rewiredPlayer != null)
            {
                Vector2 axis = rewiredPlayer.GetAxis2D("LookDeltaX", "LookDeltaY");
                Vector3 position = worldObject.localPosition;
                // Axis times frame time times 1000, so a full axis moves about 1000 units per
                // second.
                Vector3 velocity = new Vector3(axis.x, axis.y) * Time.deltaTime * Senitivity;
                position += velocity;

                position.x = Mathf.Clamp(position.x, -worldBounds.x, worldBounds.x);
                position.y = Mathf.Clamp(position.y, -worldBounds.y, worldBounds.y);
                worldObject.localPosition = position;

                if(lookingInstance.isValid())
                {
                    // The loop sound's "Speed" follows the pan distance for this frame.
                    lookingInstance.setParameterByName("Speed", velocity.magnitude);
                }

                //Use Exit
                if(rewiredPlayer.GetButtonDown("ActionEnterExitInteract") && playerController)
                {
                    PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
                    if(playerControllerInteractor)
                    {
                        playerControllerInteractor.ForceRequestExit();
                    }
                }
            }
        }

        //Image Color That Changes Overtime To Make Moon And Stars Look Nice
        if(dayNightCycle)
        {
            //Sky
            if(backgroundImage)
            {
                backgroundImage.color = dayNightCycle.GetCurrentSkyBoxTint();
            }

            //Fog
            visiblity = 1;
            if(fogImage)
            {
                // Fog end distance maps linearly from 300..2000 to fog opacity 1..0; for example
                // 1150 gives 0.5, so visibility is capped at 0.5.
                float endFog = RenderSettings.fogEndDistance;
                endFog = Mathf.Clamp(endFog, 300, 2000);
                float fogK = 1 - ((endFog - 300) / 1700);
                float visibleK = 1 - fogK;
                if(visiblity > visibleK)
                {
                    visiblity = visibleK;
                }

                Color fogColor = RenderSettings.fogColor;
                fogColor.a = fogK;
                fogImage.color = fogColor;
            }

            //Check Day/Night
            if(dayNightCycle.IsDayFast())
            {
                if(starsImage)
                {
                    starsImage.enabled = false;
                }

                // With no objectsParent set, objectImages is empty.
                for(int i = 0; i < objectImages.Length; i++)
                {
                    objectImages[i].enabled = false;
                }

                visiblity = 0;
            }
            else
            {
                float currentTime = dayNightCycle.GetTimeOfDay();
                float k = 0;
                // Stars fade in over time of day 180..270 and out over 271..360. Outside these
                // ranges k is 0. Values from 270 to 271 give slightly above 1.
                if(currentTime > 180 && currentTime <= 270)
                {
                    k = (currentTime - 180) / (270 - 180);
                }
                else if(currentTime > 270 && currentTime <= 360)
                {
                    k = 1 - ((currentTime - 271) / (360 - 271));
                }

                if(k < visiblity)
                {
                    visiblity = k;
                }

                //Sky Stars
                if(starsImage)
                {
                    Color color = starsImage.color;
                    color.a = k;
                    starsImage.color = color;

                    starsImage.enabled = true;
                }

                //Objects
                for(int i = 0; i < objectImages.Length; i++)
                {
                    Color color = objectImages[i].color;
                    color.a = k;
                    objectImages[i].color = color;
                    objectImages[i].enabled = true;
                }
            }
        }

        UpdateMission();
    }

    private void UpdateMission()
    {
        if(!missionInstance.isValid())
        {
            return;
        }

        // Distance of the mission point from the origin in world X/Y. It gives full strength at
        // 0.5 or less and fades to 0 at 10; for example 5.25 gives 0.5.
        Vector3 position = missionPoint.transform.position;
        Vector2 distanceV2 = new Vector2(position.x, position.y);
        float distance = distanceV2.magnitude;

        float k = 0;
        if(distance <= 0.5f)
        {
            k = 1;
        }
        else if(distance < 10f)
        {
            k = 1 - ((distance - 0.5f) / (10 - 0.5f));
        }

        // The value is scaled by twice the visibility, so it is 0 by day.
        missionInstance.setParameterByName("2D_XY_Point", k * (visiblity * 2));
    }

    private void OnDrawGizmos ()
    {
        Gizmos.color = Color.green;
        Gizmos.DrawWireCube(transform.position, worldBounds);
    }
}
