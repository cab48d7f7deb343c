/*
 * A pizza delivery job whose object is driven by an Animator. The Animator stays off until the
 * server's NetworkStart and can be paused and resumed. PauseAnimation stops the Animator unless a
 * collider on the Ragdoll layer overlaps the trigger, and such a collider entering the trigger
 * resumes it. Teardown removes the items and plays the End trigger, deferring the base teardown
 * until FinalizeDestroyJob is called.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class UFOPizzaDeliveryJobMission : PizzaDeliveryJobMission
{
    [SerializeField] private ColliderTriggerDetection triggerEvent;

    private Animator ufoAnimator;
    private LayerMask playerMask;
    /// <summary>
    /// Once DestoryJob sets this, PauseAnimation no longer stops the end animation.
    /// </summary>
    private bool bUFOJobFinished;

    protected override void Awake()
    {
        base.Awake();
        ufoAnimator = GetComponent<Animator>();
        // Holds a layer index rather than a bit mask, so it is compared directly with
        // gameObject.layer.
        playerMask = LayerMask.NameToLayer("Ragdoll");

        if (triggerEvent)
        {
            triggerEvent.onTriggerEnter.AddListener(OnTriggerEventEntered);
        }

        if (ufoAnimator)
        {
            //Wait until given permissions.
            ufoAnimator.enabled = false;
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        //Start Animation
        if (networkObject.IsServer())
        {
            if (ufoAnimator)
            {
                // Only the server's animator starts here; on other machines it stays off until
                // ResumeAnimation or DestoryJob.
                ufoAnimator.enabled = true;
            }
        }
    }

    public override void ServerJobStarted()
    {
        base.ServerJobStarted();
    }

    protected override void DestoryJob()
    {
        // The base teardown, with its server check and run-once guard, waits until
        // FinalizeDestroyJob.
        DestroyAllSpawnedItems();

        bUFOJobFinished = true;

        //Allow visuals to display to player.
        if (ufoAnimator)
        {
            ufoAnimator.enabled = true;
            ufoAnimator.SetTrigger("End");
        }
    }

    /// <summary>
    /// Called within the animation event. All visuals are confirmed to be removed.
    /// </summary>
    public void FinalizeDestroyJob()
    {
        base.DestoryJob();
    }

    public void PauseAnimation()
    {
        if (bUFOJobFinished)
        {
            return;
        }

        //There is a trigger field
        if (triggerEvent)
        {
            // Any overlapping Ragdoll-layer collider keeps the animation running.
            var colliders = triggerEvent.GetOverlappingColliders();

            //There is a player within the ufo trigger collider
            foreach (var collider in colliders)
            {
                //must be within and not null.
                if (collider != null && collider.gameObject.layer == playerMask)
                {
                    return;
                }
            }
        }

        if (ufoAnimator)
        {
            ufoAnimator.enabled = false;
        }
    }

    public void ResumeAnimation()
    {
        if (ufoAnimator)
        {
            ufoAnimator.enabled = true;
        }
    }

    private void OnTriggerEventEntered(ColliderTriggerDetection triggerDetection, Collider collider)
    {
        // Only Ragdoll-layer colliders resume the animation; other objects entering the trigger
        // are ignored.
        if (collider.gameObject.layer == playerMask)
        {
            ResumeAnimation();
        }
    }
}
