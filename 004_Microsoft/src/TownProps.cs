/*
 * Holds three scene props. Toilet is a networked seat: on the server it makes the current occupant
 * play a fart at a random pitch every 3 to 6 seconds, and it plays a flush sound when the occupant
 * leaves. Torch restarts its particle systems prewarmed when its object is not a scene object.
 * TownClock turns clock hands from the shared day-night cycle each frame.
 */
using HawkNetworking;
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class Toilet : HawkNetworkBehaviour
{

    private const float TimeTillNextFartMin = 3.0f;
    private const float TimeTillNextFartMax = 6.0f;

    private const float FartPitchMin = 0.5f;
    private const float FartPitchMax = 1.5f;

    [SerializeField]
    [EventRef] private string toiletFlushSound = "event:/Objects/Objects_ToiletFlush";

    [SerializeField]
    private bool bEcho;

    private ActionEnterExitInteract actionInteract;

    private float time = 0.0f;
    private float rndTime = 0.0f;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        actionInteract = GetComponent<ActionEnterExitInteract>();

        actionInteract.onDriverChanged += OnDriverChanged;

        // The first interval is drawn here. Because time starts at 0, the first fart comes once
        // Time.time reaches this value.
        rndTime = GetRndNextTime();

        // Update runs only while someone is seated, and OnDriverChanged keeps this in step as
        // drivers come and go.
        enabled = actionInteract.GetDriverController() != null;

    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver,
        PlayerController currentDriver)
    {
        enabled = currentDriver;
        // The flush plays only when the seat empties (a previous driver and none now), not when
        // one driver is replaced by another.
        if (previousDriver && !currentDriver)
        {
            PlayToiletFlushOneShot();
        }
    }

    private void PlayToiletFlushOneShot()
    {
        if (toiletFlushSound != null && toiletFlushSound.Length > 0)
            RuntimeManager.PlayOneShotAttached(toiletFlushSound, gameObject);
    }

    private void Update()
    {

        if (!actionInteract || networkObject == null || !networkObject.IsServer())
            return;

        // time and rndTime are reset before the driver checks. An empty seat, or a character
        // without a sound component, therefore still waits a full new 3 to 6 second interval.
        if (Time.time - time >= rndTime)
        {

            time = Time.time;
            rndTime = GetRndNextTime();

            PlayerController driver = actionInteract.GetDriverController();
            if (driver)
            {

                PlayerCharacter playerCharacter = driver.GetPlayerCharacter();
                if (playerCharacter)
                {

                    PlayerCharacterSound playerCharacterSound = playerCharacter.GetPlayerCharacterSound();
                    if (playerCharacterSound)
                    {

                        float pitch = Random.Range(FartPitchMin, FartPitchMax);
                        playerCharacterSound.PlayFart(pitch, bEcho);

                    }

                }

            }

        }

    }

    private float GetRndNextTime()
    {
        return Random.Range(TimeTillNextFartMin, TimeTillNextFartMax);
    }
}

public class Torch : HawkNetworkSubBehaviour
{

    [SerializeField]
    private ParticleSystem[] makePrewarmOnReplace;

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        // Spawned copies would start their particles from nothing. Prewarming and restarting makes
        // them look as if they have been burning already, while scene objects are left unchanged.
        if (!networkObject.IsSceneNetworkObject())
        {

            foreach (ParticleSystem particleSystem in makePrewarmOnReplace)
            {

                var main = particleSystem.main;
                main.prewarm = true;

                particleSystem.Stop();
                particleSystem.Play();
            }
        }
    }
}

[DisallowMultipleComponent]
public class TownClock : MonoBehaviour
{

    [SerializeField]
    private Transform[] secondHands;

    [SerializeField]
    private Transform[] minuteHands;

    [SerializeField]
    private Transform[] hoursHands;

    private DayNightCycle dayNightCycle;

    private void Awake()
    {
        dayNightCycle = DayNightCycle.Instance;
    }

    private void Update()
    {

        if (!dayNightCycle)
            return;

        // The hour angle grows at twice the cycle value, the minute angle at 12 times the hour
        // angle and the second angle at 12 times the minute angle. Example: a time of day of 10
        // gives 200° for the hour hand, 2400° (240° after whole turns) for the minute hand, and
        // 28800° (a whole number of turns) for the second hand.
        float inDegree = (dayNightCycle.GetTimeOfDay() + 90.0f) * 2.0f; // Offset 90 degrees, day cycle takes 12 hours, so times it by 2 to make it a full clock.
        float inDegreeMins = inDegree * 12.0f;
        float inDegreeSecs = inDegreeMins * 12.0f;

        Quaternion rotationHourHand = Quaternion.AngleAxis(inDegree, Vector3.forward);
        foreach (Transform handTransform in hoursHands)
        {
            if (handTransform)
                handTransform.localRotation = rotationHourHand;
        }

        Quaternion rotationMinHand = Quaternion.AngleAxis(inDegreeMins, Vector3.forward);
        foreach (Transform handTransform in minuteHands)
        {
            if (handTransform)
                handTransform.localRotation = rotationMinHand;
        }

        Quaternion rotationSecHand = Quaternion.AngleAxis(inDegreeSecs, Vector3.forward);
        foreach (Transform handTransform in secondHands)
        {
            if (handTransform)
                handTransform.localRotation = rotationSecHand;
        }

    }

}
