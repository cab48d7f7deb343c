/*
 * Pushes rigidbodies upward while a water particle effect plays, doing the physics only on the
 * server. The particle's play and stop events start and stop one coroutine. On every fixed update,
 * that coroutine applies force along this object's up axis to each rigidbody that the trigger
 * event currently reports.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ParticlePhysicsWaterBlast : HawkNetworking.HawkNetworkSubBehaviour
{
    [SerializeField]
    private BaseParticle waterParticleInstance;

    [SerializeField]
    private RigidbodyTriggerEvent rigidbodyTriggerEvent;

    [SerializeField]
    private float force = 80f;

    private Coroutine serverPhysicsCoroutine;

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        waterParticleInstance.onPlay += OnPlay;
        waterParticleInstance.onStop += OnStop;
    }

    private void OnPlay(BaseParticle instance)
    {
        // Stops any earlier coroutine first, so replaying the effect does not leave two pushes
        // running at once.
        if (serverPhysicsCoroutine != null)
        {
            StopCoroutine(serverPhysicsCoroutine);
        }

        if (networkObject.IsServer())
        {
            serverPhysicsCoroutine = StartCoroutine(ServerPhysicsUpdate());
        }
    }

    private void OnStop(BaseParticle instance)
    {
        if (serverPhysicsCoroutine != null)
        {
            StopCoroutine(serverPhysicsCoroutine);
            serverPhysicsCoroutine = null;
        }
    }

    private IEnumerator ServerPhysicsUpdate()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

        while (true)
        {
            yield return fixedUpdate;

            foreach (Rigidbody tempRigidbody in rigidbodyTriggerEvent.GetRigidbodies())
            {
                if (tempRigidbody)
                {
                    // With the default force mode the resulting acceleration is the force divided
                    // by the body's mass, so heavier bodies rise more slowly.
                    tempRigidbody.AddForce(transform.up * force);
                }
            }
        }
    }
}
