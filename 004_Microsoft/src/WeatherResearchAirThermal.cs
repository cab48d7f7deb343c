/*
 * Runs an air thermal. When switched on, it shows linked objects, plays its particles and, on the
 * server only, pushes and spins rigidbodies inside its trigger every physics step. ServerSetOn
 * changes the state on the server and broadcasts it to all peers. SetOn_Internal applies it
 * locally, in the RPC handler, and in NetworkPost for the serialized starting value. The trigger
 * callbacks keep a collider count per rigidbody in a dictionary and a list of the same bodies for
 * iteration, so a body stays tracked until its last collider leaves.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WeatherResearchAirThermal : HawkNetworkBehaviour
{
    [SerializeField]
    private BaseParticle[] particles;

    [SerializeField]
    private float airThermalSpeed = 1.0f;

    [SerializeField]
    private ColliderTriggerEvent airThermalTrigger;

    [SerializeField]
    private float windAngle = 20.0f;

    [SerializeField]
    private GameObject[] showWhenActive;

    [SerializeField]
    private bool bOn;

    private Coroutine simulateCoroutine;

    /// <summary>
    /// The dictionary holds how many colliders of each body are inside. The list mirrors its keys
    /// so the physics loop can index it and remove entries while iterating.
    /// </summary>
    private Dictionary<Rigidbody, int> rigidbodiesDic = new Dictionary<Rigidbody, int>();
    private List<Rigidbody> rigidbodies = new List<Rigidbody>();

    protected override void Awake()
    {
        base.Awake();

        // Awake expects airThermalTrigger to be assigned.
        airThermalTrigger.onTriggerEnter.AddListener(OnAirThermalTriggerEnter);
        airThermalTrigger.onTriggerExit.AddListener(OnAirThermalTriggerExit);
    }

    private byte RPC_CLIENT_SET_ON;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn, RPCValidateMask.Server);
    }

    protected override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        // The serialized starting value goes through the same path as the RPC, so every peer's
        // visuals and the server's push loop match it.
        SetOn_Internal(bOn);
    }

    public void ServerSetOn(bool bOn)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Setting the same state again sends nothing.
        if (this.bOn == bOn)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.All, new object[] {bOn});

        // SetOn_Internal is also applied directly here. Each call stops any running push loop
        // before starting a new one, so applying it twice still leaves one loop.
        SetOn_Internal(bOn);
    }

    private void SetOn_Internal(bool bOn)
    {
        this.bOn = bOn;

        if(showWhenActive != null)
        {
            foreach (var item in showWhenActive)
            {
                if (item)
                {
                    item.SetActive(bOn);
                }

            }
        }

        if(particles != null)
        {
            if (bOn)
            {
                foreach (var particle in particles)
                {
                    if (particle)
                    {
                        particle.Play();
                    }
                }
            }
            else
            {
                foreach (var particle in particles)
                {
                    if (particle)
                    {
                        particle.Stop();
                    }
                }
            }
        }

        // The push loop exists only on the server. Clients toggle visuals only.
        if (networkObject.IsServer())
        {
            if (simulateCoroutine != null)
            {
                StopCoroutine(simulateCoroutine);
                simulateCoroutine = null;
            }

            if (bOn)
            {
                simulateCoroutine = StartCoroutine(SimulateAirThermal());
            }
        }
    }

    private void OnAirThermalTriggerEnter(ColliderTriggerEvent arg0, Collider collider)
    {
        // Trigger and wheel colliders are ignored on both enter and exit, which keeps the counts
        // balanced.
        if (collider.isTrigger || collider is WheelCollider)
        {
            return;
        }
        
        Rigidbody rigidbody = collider.attachedRigidbody;
        if(rigidbody)
        {
            if(rigidbodiesDic.ContainsKey(rigidbody))
            {
                // For example, a body with three colliders reaches a count of 3 on entering and
                // leaves the list only when exits bring the count to 0.
                rigidbodiesDic[rigidbody]++;
            }
            else
            {
                rigidbodiesDic.Add(rigidbody, 1);
                rigidbodies.Add(rigidbody);
            }
        }
    }
   
    private void OnAirThermalTriggerExit(ColliderTriggerEvent arg0, Collider collider)
    {
        if (collider.isTrigger || collider is WheelCollider)
        {
            return;
        }

        Rigidbody rigidbody = collider.attachedRigidbody;
        if (rigidbody)
        {
            if(rigidbodiesDic.ContainsKey(rigidbody))
            {
                rigidbodiesDic[rigidbody]--;
                if (rigidbodiesDic[rigidbody] <= 0)
                {
                    rigidbodiesDic.Remove(rigidbody);
                    rigidbodies.Remove(rigidbody);
                }
            }
        }
    }

    private IEnumerator SimulateAirThermal()
    {
        WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();

        // windAngle, in degrees, turns the sideways push about world up.
        Quaternion offsetRotation = Quaternion.AngleAxis(windAngle, Vector3.up);

        while (true)
        {
            yield return waitForFixedUpdate;

            for(int i = rigidbodies.Count-1; i >= 0; --i)
            {
                Rigidbody rigidbody = rigidbodies[i];
                if (!rigidbody)
                {
                    // A destroyed body is dropped from both collections so they stay in step.
                    rigidbodiesDic.Remove(rigidbodies[i]);
                    rigidbodies.RemoveAt(i);
                    continue;
                }

                Vector3 toTarget = (transform.position - rigidbody.position).normalized;
                Vector3 up = Vector3.up;
                // toTarget points from the body to the thermal, and crossing it with up gives a
                // horizontal tangent that circles the centre. For example, a thermal at the origin
                // and a body at (5,0,0) give toTarget (-1,0,0) and a tangent of (0,0,-1). A body
                // straight above the centre gives a zero tangent and is only lifted.
                Vector3 toTargetCross = Vector3.Cross(toTarget, up).normalized;
                toTargetCross = offsetRotation * toTargetCross;
                // After rotation by windAngle, y is set to 0.2 for a slight lift. This gives a
                // vector of length about 1.02 that is not normalized again.
                toTargetCross.y = 0.2f;
                
                // An impulse is added every fixed step, scaled by airThermalSpeed. The torque uses
                // the same vector times 100, which spins the body as it circles.
                rigidbody.AddForce(toTargetCross * airThermalSpeed, ForceMode.Impulse);
                rigidbody.AddTorque(toTargetCross * airThermalSpeed * 100.0f, ForceMode.Impulse);
            }
        }
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        SetOn_Internal(reader.ReadBoolean());
    }

    public float GetDuration()
    {
        // This returns the longest duration among the assigned particles, or 0 when none are
        // assigned.
        float duration = 0.0f;
        foreach (BaseParticle particle in particles)
        {
            if (particle)
            {
                float particleDuration = particle.GetLongestDuration();
                if (particleDuration > duration)
                {
                    duration = particleDuration;
                }
            }
        }
        return duration;
    }
}
