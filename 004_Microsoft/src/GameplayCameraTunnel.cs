/*
 * Every 0.1 seconds, checks a 0.5-radius sphere at the camera against the Tunnel layer. The first
 * hit whose object or parent has a TunnelTrigger becomes the current tunnel. On entering or
 * leaving, it raises onIsInTunnelChanged and starts or stops the tunnel audio snapshot, holding
 * one FMOD event handle until it leaves or is destroyed.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class GameplayCameraTunnel : MonoBehaviour
{
    const float Interval = 0.1f;
    const float ColliderRadius = 0.5f;

    [SerializeField]
    [EventRef]
    string inTunnelSound = "event:/Snapshots/Location_Tunnel";

    public delegate void IsInTunnelChanged(TunnelTrigger currentTunnel, bool bIsInTunnel);
    public IsInTunnelChanged onIsInTunnelChanged;

    bool bIsInTunnel = false;
    byte currentTunnelid = 0;

    TunnelTrigger currentTunnel;

    float time = 0f;
    /// <summary>
    /// The non-alloc query fills at most these three slots; further hits are dropped.
    /// </summary>
    Collider[] tunnelColliders = new Collider[3];

    LayerMask colliderMask;

    EventInstance tunnelSoundEvent;

    void Awake()
    {
        colliderMask = LayerMask.GetMask("Tunnel");
    }

    void Update()
    {
        // Throttles the physics query. Since time starts at 0, the first check runs once Time.time
        // reaches 0.1.
        if (Time.time - time >= Interval)
        {
            time = Time.time;

            bool oldInTunnel = bIsInTunnel;

            int count = Physics.OverlapSphereNonAlloc(transform.position, ColliderRadius, tunnelColliders, colliderMask, QueryTriggerInteraction.Collide);

            // Reset before the scan, so a check with no tunnel hit reads as outside, with tunnel
            // ID 0.
            bIsInTunnel = false;
            currentTunnelid = 0;
            currentTunnel = null;

            for (int i = 0; i < count; ++i) //assumes no overlapping tunnels
            {
                TunnelTrigger tunnel = tunnelColliders[i].GetComponentElseParent<TunnelTrigger>();
                if(tunnel)
                {
                    bIsInTunnel = true;
                    currentTunnel = tunnel;
                    currentTunnelid = tunnel.GetTunnelID();
                    break;
                }
            }

            // Only transitions raise the event. Moving straight from one tunnel into another
            // between checks changes currentTunnel and the ID but raises nothing.
            if (oldInTunnel != bIsInTunnel)
            {
                OnIsInTunnelChanged(bIsInTunnel);
            }
        }
    }

    void OnIsInTunnelChanged(bool bIsInTunnel)
    {
        // Listeners are invoked before the sound changes; on exit, currentTunnel is already null.
        onIsInTunnelChanged?.Invoke(currentTunnel, bIsInTunnel);
        if (bIsInTunnel)
        {
            // The validity check stops a second snapshot instance from being created while one is
            // playing.
            if (!tunnelSoundEvent.isValid())
            {
                tunnelSoundEvent = RuntimeManager.CreateInstance(inTunnelSound);
                tunnelSoundEvent.start();
            }
        }
        else
        {
            if (tunnelSoundEvent.isValid())
            {
                // Leaving fades the snapshot out, while OnDestroy stops it immediately. Clearing
                // the handle makes isValid false, so the next entry creates a fresh instance.
                tunnelSoundEvent.stop(STOP_MODE.ALLOWFADEOUT);
                tunnelSoundEvent.release();
                tunnelSoundEvent.clearHandle();
            }
        }
    }

    void OnDestroy()
    {
        if (tunnelSoundEvent.isValid())
        {
            tunnelSoundEvent.stop(STOP_MODE.IMMEDIATE);
            tunnelSoundEvent.release();
            tunnelSoundEvent.clearHandle();
        }
    }

    public bool IsInTunnel()
    {
        return bIsInTunnel;
    }

    public byte GetCurrentTunnelID()
    {
        return currentTunnelid;
    }
}
