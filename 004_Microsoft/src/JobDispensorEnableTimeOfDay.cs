/*
 * Lets a job dispenser on the same object dispense only within a window of the day-night cycle. On
 * the server, NetworkPost blocks dispensing at the start. Each time update from DayNightCycle then
 * checks whether the current time lies between the start and end values. The permission is
 * switched only when that result changes.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Animations;

public class JobDispensorEnableTimeOfDay : HawkNetworkSubBehaviour
{
    [Tooltip("0 = Morning, 90 = Midday, 180 = Evening, 270 = Midnight")]
    [SerializeField, DayNightCycleTimeAttribute] private float timeOfDayStart;
    [Tooltip("0 = Morning, 90 = Midday, 180 = Evening, 270 = Midnight")]
    [SerializeField, DayNightCycleTimeAttribute] private float timeOfDayEnd;

    private JobDispensorBehaviour jobDispensor;
    private DayNightCycle dayNightCycle;

    /// <summary>
    /// The last value sent. It starts false to match the block set in NetworkPost, so the first
    /// in-window update allows dispensing.
    /// </summary>
    private bool bServerSetAllowed;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        dayNightCycle = DayNightCycle.Instance;
        if (dayNightCycle)
        {
            OnDayNightTimeUpdated(dayNightCycle.GetTimeOfDay());
            dayNightCycle.onDayNightTimeUpdated += OnDayNightTimeUpdated;
        }
    }

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        if (networkObject.IsServer())
        {
            jobDispensor = GetComponent<JobDispensorBehaviour>();
            if (jobDispensor)
            {
                jobDispensor.SetServerAllowedDispenseJob(this, false);
            }
        }
    }

    private void OnDayNightTimeUpdated(float timeOfDay)
    {
        bool bInTime = dayNightCycle.IsBetweenTwoTime(timeOfDayStart, timeOfDayEnd);

        // jobDispensor is only fetched on the server, so clients never change the permission.
        if ((object)jobDispensor != null && bServerSetAllowed != bInTime)
        {
            bServerSetAllowed = bInTime;
            jobDispensor.SetServerAllowedDispenseJob(this, bInTime);
        }
    }

    /// <summary>
    /// Unsubscribes from the day-night cycle so it no longer calls into this component after it is
    /// destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (dayNightCycle)
        {
            dayNightCycle.onDayNightTimeUpdated -= OnDayNightTimeUpdated;
        }
    }
}
