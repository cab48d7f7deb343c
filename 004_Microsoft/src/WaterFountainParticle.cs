/*
 * Pushes rigidbodies that are inside this object's trigger along its up axis while the particle
 * effect plays, and applies that force only on the server. The trigger callbacks keep a list of
 * attached rigidbodies whether or not the effect is playing. OnPlay starts a single fixed-step
 * coroutine that pushes every listed body, and OnStop ends it, so bodies already inside are pushed
 * as soon as play begins.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class WaterFountainParticle : BaseParticle
{
    [SerializeField]
    private float upwardForce = 100.0f;
    private List<Rigidbody> rigidbodies = new List<Rigidbody>();

    private Coroutine physicsCoroutine;

    protected override void OnPlay()
    {
        base.OnPlay();

        if(HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer())
        {
            // Repeated OnPlay calls do not start a second push loop while one is already running.
            if(physicsCoroutine == null)
            {
                physicsCoroutine = StartCoroutine(PhysicsUpdate());
            }
        }

    }

    protected override void OnStop()
    {
        base.OnStop();

        if(physicsCoroutine != null)
        {
            StopCoroutine(physicsCoroutine);
            physicsCoroutine = null;
        }
    }

    private IEnumerator PhysicsUpdate()
    {
        WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();
        while (true)
        {
            yield return waitForFixedUpdate;

            // The loop runs backwards so that RemoveAt does not skip the next entry. A destroyed
            // Rigidbody tests false under Unity's null check and is dropped here.
            for (int i = rigidbodies.Count-1; i >= 0; --i)
            {
                if(rigidbodies[i])
                {
                    rigidbodies[i].AddForce(transform.up * upwardForce, ForceMode.Force);
                }
                else
                {
                    rigidbodies.RemoveAt(i);
                }
            }
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        Rigidbody rigidbody = other.attachedRigidbody;
        if(rigidbody)
        {
            // A rigidbody is added once for each of its colliders that enters. A body entering
            // with two colliders is therefore listed twice and pushed twice each step, and each
            // exit removes one entry.
            rigidbodies.Add(rigidbody);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        Rigidbody rigidbody = other.attachedRigidbody;
        if(rigidbody)
        {
            rigidbodies.Remove(rigidbody);
        }
    }
}
