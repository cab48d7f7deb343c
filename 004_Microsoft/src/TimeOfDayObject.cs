/*
 * Shows or hides its GameObject by in-game time of day, with the server deciding and every client
 * applying the result. PreHandle is reached from Start and NetworkPost, runs once and only on the
 * server, and waits one frame before Handle reads the DayNightCycle and chooses a state for the
 * selected mode. With dynamic activation, Handle also subscribes to time or day/night callbacks
 * for later changes. ServerSetObjectActive sends the state by RPC only when it changes or has
 * never been sent, and ClientSetActive applies it through the overridable SetObjectActive.
 */
using UnityEngine;

using HawkNetworking;

using System.Collections;
using System.Collections.Generic;

[DisallowMultipleComponent]
[ExecuteInEditMode]
[ExecuteAlways]
public class TimeOfDayObject : HawkNetworkSubBehaviour, IProcessSceneChunkObjects
{
    public enum TimeOfDayObjectMode
    {
        UseFromTimeToTime,
        OnlyDay,
        OnlyNight
    }

    /// <summary>
    /// RPC id returned by RegisterRPCs; both sends use it, so they need RegisterRPCs to have run
    /// first.
    /// </summary>
    private byte RPC_CLIENT_SET_ACTIVE;

    [SerializeField] private TimeOfDayObjectMode mode;

    /// <summary>
    /// Used only in UseFromTimeToTime mode, as the window handed to IsBetweenTwoTime.
    /// </summary>
    [SerializeField, DayNightCycleTime] private float fromTime;
    [SerializeField, DayNightCycleTime] private float toTime;

    /// <summary>
    /// When false, Handle decides the state once and no callbacks are registered, so later time
    /// changes are ignored.
    /// </summary>
    [SerializeField] private bool bDynamicActivation;
    /// <summary>
    /// When true, a callback that turns the object on also removes the subscriptions, so later time
    /// changes can no longer turn it off.
    /// </summary>
    [SerializeField] private bool bStayActiveOnceActive;

    private DayNightCycle dayNightCycle;

    private bool bHasDayNightCycle;
    /// <summary>
    /// False until the first ServerSetObjectActive call, which forces that first state to be sent
    /// even when it equals the default true.
    /// </summary>
    private bool bFirstSet;

    private bool bPreHandledCalled;
    private bool bDestroyed;

    private bool bIsActive = true;

    void Start()
    {
        PreHandle();    
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ACTIVE = networkObject.RegisterRPC(ClientSetActive);
    }

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        // Once a state has been decided, it is sent to all receivers again when the network object
        // posts.
        if (bFirstSet && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE, true, RPCRecievers.All, bIsActive);
        }

        // Covers the case where Start ran before the network object existed and PreHandle returned
        // early.
        PreHandle();
    }

    /// <summary>
    /// The guards make the deferred Handle run at most once per instance, only on the server and
    /// never after OnDestroy. The coroutine runs on NetworkCoroutine.Instance, so it can still run
    /// while this GameObject is inactive, which Unity's own StartCoroutine does not allow.
    /// </summary>
    protected virtual void PreHandle()
    {
        //Ensure this object is valid, has a network object, is a server, and has not called pre handle
        if (networkObject == null)
        {
            return;
        }

        if (!networkObject.IsServer())
        {
            return;
        }

        if (bPreHandledCalled)
        {
            return;
        }

        if (bDestroyed)
        {
            return;
        }

        bPreHandledCalled = true;

        NetworkCoroutine.Instance.StartCoroutine(DelayHandle());
    }

    private IEnumerator DelayHandle()
    {
        yield return null;

        // The object may have been destroyed during the one-frame wait.
        if (this && gameObject)
        {
            Handle();
        }
    }

    private void Handle()
    {
        if (bDestroyed)
        {
            return;
        }

        //Enable and disable object to properly init awake on components
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
            gameObject.SetActive(false);
        }

        // Stores the instance and caches Unity's bool conversion of it; the callbacks and
        // OnDestroy test the cached flag.
        bHasDayNightCycle = dayNightCycle = DayNightCycle.Instance;
        if (dayNightCycle != null)
        {
            switch (mode)
            {
                case TimeOfDayObjectMode.UseFromTimeToTime:
                    {
                        if (bDynamicActivation)
                        {
                            dayNightCycle.onDayNightTimeUpdated += OnDayNightTimeUpdated;
                        }

                        // Evaluated right away, so the object has a correct state before the first
                        // time update arrives.
                        OnDayNightTimeUpdated(dayNightCycle.GetTimeOfDay());
                    }
                    break;
                case TimeOfDayObjectMode.OnlyDay:
                    {
                        if (bDynamicActivation)
                        {
                            dayNightCycle.onDay.AddCallback(OnDay);
                            dayNightCycle.onNight.AddCallback(OnNight);
                        }

                        // For example, during the day IsDayFast is true, so an OnlyDay object is
                        // shown and an OnlyNight object below is hidden.
                        ServerSetObjectActive(dayNightCycle.IsDayFast());
                    }
                    break;
                case TimeOfDayObjectMode.OnlyNight:
                    {
                        if (bDynamicActivation)
                        {
                            dayNightCycle.onDay.AddCallback(OnDay);
                            dayNightCycle.onNight.AddCallback(OnNight);
                        }

                        ServerSetObjectActive(!dayNightCycle.IsDayFast());
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Handles only the day/night modes, because UseFromTimeToTime never subscribes here. Daybreak
    /// shows OnlyDay objects and hides OnlyNight ones.
    /// </summary>
    private void OnDay()
    {
        switch (mode)
        {
            case TimeOfDayObjectMode.OnlyDay:
                {
                    if (bStayActiveOnceActive && bHasDayNightCycle)
                    {
                        dayNightCycle.onDay.RemoveCallback(OnDay);
                        dayNightCycle.onNight.RemoveCallback(OnNight);
                    }

                    ServerSetObjectActive(true);
                }
                break;
            case TimeOfDayObjectMode.OnlyNight:
                {
                    ServerSetObjectActive(false);
                }
                break;
        }
    }

    /// <summary>
    /// Mirror of OnDay: nightfall hides OnlyDay objects and shows OnlyNight ones, with the same
    /// one-way unsubscribe.
    /// </summary>
    private void OnNight()
    {
        switch (mode)
        {
            case TimeOfDayObjectMode.OnlyDay:
                {
                    ServerSetObjectActive(false);
                }
                break;
            case TimeOfDayObjectMode.OnlyNight:
                {
                    if (bStayActiveOnceActive && bHasDayNightCycle)
                    {
                        dayNightCycle.onDay.RemoveCallback(OnDay);
                        dayNightCycle.onNight.RemoveCallback(OnNight);
                    }

                    ServerSetObjectActive(true);
                }
                break;
        }
    }

    private void OnDayNightTimeUpdated(float timeOfDay)
    {
        if (!bHasDayNightCycle)
        {
            return;
        }

        bool bShouldBeActive = false;

        if (dayNightCycle.IsBetweenTwoTime(fromTime, toTime))
        {
            bShouldBeActive = true;
        }

        ServerSetObjectActive(bShouldBeActive);

        // The handler is removed only after activation, so an inactive object keeps listening
        // until its window opens.
        if ((bShouldBeActive) && bStayActiveOnceActive)
        {
            dayNightCycle.onDayNightTimeUpdated -= OnDayNightTimeUpdated;
        }
    }

    /// <summary>
    /// The parameter shadows the field. Starting from the default true, a first call with false
    /// sends because the value differs; a first call with true sends because bFirstSet is false; a
    /// repeated true sends nothing.
    /// </summary>
    private void ServerSetObjectActive(bool bIsActive)
    {
        if (this.bIsActive != bIsActive || !bFirstSet)
        {
            this.bIsActive = bIsActive;

            bFirstSet = true;

            if (networkObject != null && networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE, true, RPCRecievers.All, bIsActive);
            }
        }
    }

    void OnDestroy()
    {
        // Subscriptions exist only in dynamic mode with a cycle present, so the removal is limited
        // to that case.
        if (bHasDayNightCycle && bDynamicActivation)
        {
            dayNightCycle.onDayNightTimeUpdated -= OnDayNightTimeUpdated;
            dayNightCycle.onDay.RemoveCallback(OnDay);
            dayNightCycle.onNight.RemoveCallback(OnNight);
        }

        // Stops a Handle that is still waiting in its coroutine.
        bDestroyed = true;
    }

    /// <summary>
    /// Override point for clients that need something other than toggling the whole GameObject.
    /// </summary>
    protected virtual void SetObjectActive(bool bActive)
    {
        gameObject.SetActive(bActive);
    }

    private void ClientSetActive(HawkNetReader reader, HawkRPCInfo info)
    {
        // Returns early on non-servers, so here it matters only when this peer is also the server.
        PreHandle();

        // Reads the single boolean that both SendRPC calls write.
        SetObjectActive(reader.ReadBoolean());
    }

    public bool IsProcessSceneChunkObjectAllowed()
    {
        // The scene chunk processing includes this object only while it is active in the
        // hierarchy.
        return gameObject.activeInHierarchy;
    }
}
