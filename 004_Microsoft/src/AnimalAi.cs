/*
 * Base navigation AI shared by the animal behaviours. It resolves a navigation area from a GUID
 * string through GUIDComponentManager, either at once or through a callback if that component
 * registers later. It also keeps the Animal's animation speed and random sounds in step with the
 * NavMeshAgent. The server reads speed from the agent velocity, while clients estimate it from
 * frame-to-frame movement. Changing the area GUID on the server replays it to other peers with a
 * buffered RPC, and subclasses call EatFood every frame to drive eating.
 */
using System;
using UnityEngine.AI;
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(NavMeshAgent))]
public class AnimalAi : HawkNetworkSubBehaviour
{
    /// <summary>
    /// EatFood calls Food.Eat at most once per this many seconds, which is ten bites a second
    /// however often it is called.
    /// </summary>
    private const float EatSpeed = 0.1f;

    [SerializeField]
    private float nextSoundMin = 2f;
    [SerializeField]
    private float nextSoundMax = 5f;
    [SerializeField]
    private float eatPower = 1f;
    [SerializeField]
    private string navigationAreaGUID;
    protected NavMeshAgent agent;
    protected NavigationArea navigationArea;
    protected Animal animal;

    private Guid navigationAreaGUIDID;
    private float timeSinceNextSound;
    private float nextSoundTime;
    private float eatTime;
    private Vector3 clientPreviousPosition;
    private float clientSpeed;
    /// <summary>
    /// Index returned by RegisterRPC, and it must be set before SetNavigationAreaGUID sends with
    /// it.
    /// </summary>
    private byte RPC_CLIENT_SET_NAVIGATION_AREA_GUID;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_NAVIGATION_AREA_GUID = networkObject.RegisterRPC(ClientSetNavigationAreaGUID);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        agent = GetComponent<NavMeshAgent>();
        animal = GetComponent<Animal>();

        // An empty or malformed inspector string fails to parse and leaves the animal with no
        // navigation area.
        if (Guid.TryParse(navigationAreaGUID, out navigationAreaGUIDID))
        {
            if (GUIDComponentManager.Instance)
            {
                // The callback covers an area that registers after this component starts, and the
                // lookup below covers one that already exists.
                GUIDComponentManager.GetRawInstance().AddAssignedCallback(navigationAreaGUIDID, OnNavigationAreaAssigned);
            }

            var component = GUIDComponentManager.Instance.GetFirstGUIDComponent(navigationAreaGUIDID);
            if (component)
            {
                OnNavigationAreaAssigned(component);
            }
        }

        // Random.Range with ints excludes the maximum, so priorities fall in 0..99 and nearby
        // animals rarely share one.
        agent.avoidancePriority = UnityEngine.Random.Range(0, 100);
        nextSoundTime = UnityEngine.Random.Range(nextSoundMin, nextSoundMax);
        agent.enabled = true;
        if (agent.isOnNavMesh)
        {
            // Aiming at its own position keeps the agent still until a subclass picks a real
            // target.
            agent.SetDestination(transform.position);
        }
        base.NetworkStart(networkObject);
    }

    protected virtual void Update()
    {
        if (networkObject == null || agent == null) return;

        // Animal animates off the navMesh agentSpeed
        if (animal)
        {
            if (networkObject.IsServer())
            {
                animal.SetSpeed(agent.velocity.magnitude);
            }
            else
            {
                var currentPosition = transform.position;
                // The distance moved since last frame divided by frame time gives the speed. The
                // direction is reversed, but only the magnitude is used, e.g. 0.05 units in 0.02 s
                // gives 2.5.
                var tempVelocity = (clientPreviousPosition - currentPosition) / Time.deltaTime;
                clientPreviousPosition = currentPosition;
                // Lerping by deltaTime smooths jumps in replicated position, e.g. with deltaTime
                // 0.02 the estimate moves 2% of the way toward the new speed each frame.
                clientSpeed = Mathf.Lerp(clientSpeed, tempVelocity.magnitude, Time.deltaTime);
                animal.SetSpeed(clientSpeed);
            }

            // timeSinceNextSound holds the time of the last sound, so this fires once
            // nextSoundTime seconds have passed since then.
            if (Time.time - timeSinceNextSound >= nextSoundTime)
            {
                PlayAnimalSound();
            }
        }
    }

    protected void EatFood(Food food)
    {
        if (food)
        {
            // The eat bool is held true on every call with food, including calls that are too soon
            // for a bite.
            animal.SetEating(true);

            if (Time.time - eatTime >= EatSpeed)
            {
                eatTime = Time.time;
                food.Eat(eatPower, animal);
            }
        }
        else
        {
            animal.SetEating(false);
        }
    }

    private void PlayAnimalSound()
    {
        // Restarts the countdown with a fresh interval in nextSoundMin..nextSoundMax seconds.
        timeSinceNextSound = Time.time;
        nextSoundTime = UnityEngine.Random.Range(nextSoundMin, nextSoundMax);

        if (animal)
        {
            animal.PlayAnimalSound();
        }
    }

    protected virtual void OnDestroy()
    {
        // Unregisters so the manager no longer calls back into this destroyed component.
        if (GUIDComponentManager.InstanceExists)
        {
            GUIDComponentManager.GetRawInstance().RemoveAssignedCallback(navigationAreaGUIDID, OnNavigationAreaAssigned);
        }
    }

    protected virtual void OnNavigationAreaAssigned(GUIDComponent guidComponent)
    {
        // navigationArea becomes null if the object with this GUID has no NavigationArea.
        navigationArea = guidComponent.GetComponent<NavigationArea>();
    }

    public string GetNavigationAreaGUID()
    {
        return navigationAreaGUID;
    }

    /// <summary>
    /// Runs on the server and on clients. The old callback is removed using the previously parsed
    /// GUID before the new one is stored. The argument must be a valid GUID string because
    /// Guid.Parse throws otherwise.
    /// </summary>
    public void SetNavigationAreaGUID(string navigationAreaGUID)
    {
        // Remove the old navigationArea
        if (GUIDComponentManager.InstanceExists)
        {
            GUIDComponentManager.Instance.RemoveAssignedCallback(navigationAreaGUIDID, OnNavigationAreaAssigned);
        }

        this.navigationAreaGUID = navigationAreaGUID;
        navigationAreaGUIDID = Guid.Parse(navigationAreaGUID);

        if (GUIDComponentManager.Instance)
        {
            GUIDComponentManager.Instance.AddAssignedCallback(navigationAreaGUIDID, OnNavigationAreaAssigned);

            var component = GUIDComponentManager.Instance.GetFirstGUIDComponent(navigationAreaGUIDID);
            if (component)
            {
                OnNavigationAreaAssigned(component);
            }
        }

        if (networkObject != null && networkObject.IsServer())
        {
            // Only the server broadcasts, and OthersBuffered means peers that join later also get
            // the latest area.
            networkObject.SendRPC(RPC_CLIENT_SET_NAVIGATION_AREA_GUID, true, RPCRecievers.OthersBuffered, navigationAreaGUID);
        }
    }

    private void ClientSetNavigationAreaGUID(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server ignores this RPC. Clients apply it through SetNavigationAreaGUID, which does
        // not resend because they are not the server.
        if (networkObject.IsServer()) return;

        SetNavigationAreaGUID(reader.ReadString());
    }
}
