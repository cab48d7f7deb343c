/*
 * Runs a road vehicle with an animated garbage lift that is simulated only on the server; clients
 * disable their animator. On the server, pressing the elevator triggers the disposal animation and
 * lift sound unless the current layer-0 state has not yet finished one pass. Any GarbageBag
 * entering the disposal trigger raises onGarbageDisposed and has its network object destroyed 0.1
 * s later.
 */
using HawkNetworking;
using UnityEngine;
[RequireComponent(typeof(Animator))]
public class GarbageTruck : PlayerVehicleRoad
{
    public delegate void GarbageDisposed(GarbageBag garbageBag);
    public event GarbageDisposed onGarbageDisposed;

    private Animator animator;

    protected override void Awake()
    {
        base.Awake();
    }
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        animator = GetComponent<Animator>();
        if (!networkObject.IsServer())
        {
            // Clients turn the animator off so that only the server's animation moves the lift.
            animator.enabled = false;
        }
    }
    public void PressGarbageTruckElevator()
    {
        if (!networkObject.IsServer() || IsAnimatorIsPlaying())
        {
            return;
        }

        if (animator)
        {
            animator.SetTrigger("tDispose");
        }
        GarbageTruckSound sound = GetComponent<GarbageTruckSound>();
        if (sound)
        {
            sound.GarbageTruckLiftSound();
        }
    }

    public void OnTriggerEnterGarbageDispose(ColliderTriggerEvent colliderTrigger, Collider collider)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (collider)
        {
            GarbageBag garbageBag = collider.GetComponent<GarbageBag>();
            if (garbageBag)
            {
                // Raised before the destroy is scheduled, so subscribers still receive a live bag.
                onGarbageDisposed?.Invoke(garbageBag);
                HawkNetworkBehaviour hawkNetworking = garbageBag.GetComponent<HawkNetworkBehaviour>();
                if(hawkNetworking != null)
                {
                    hawkNetworking.networkObject.Destroy(0.1f);
                }
            }
        }
    }

    public bool IsAnimatorIsPlaying()
    {
        if (animator)
        {
            // normalizedTime below 1 means the current state has not completed one pass, for
            // example 0.4 counts as playing. A looping state counts as playing only during its
            // first pass.
            return animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f;
        }
        return false;
    }
}
