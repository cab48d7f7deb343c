/*
 * Runs a server-driven cycle that enables one MineCartRandomEvent at a time. On network start the
 * server shuffles the events into a queue and plays the first one. Each play fires the animator
 * trigger, sends the event's array index to the other peers and plays a flyby sound. The next pick
 * waits until OnAnimationFinished is called, then waits a further random time between minTime and
 * maxTime. Clients only mirror the chosen index; their animator is disabled.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FMODUnity;
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class MineCartRandom : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_CURRENT_EVENT;

    [SerializeField]
    [EventRef]
    private string flybySound = "event:/Objects/Mine/Objects_MineCart_Flyby_CircleRoom";

    [SerializeField]
    private MineCartRandomEvent[] randomEvents;
    [SerializeField]
    private float
        minTime = 10,
        maxTime = 20;

    /// <summary>
    /// Holds the events left in the current round. Each pick takes the front one, and an empty
    /// queue is refilled by Shuffle.
    /// </summary>
    private List<MineCartRandomEvent> queuedEvents
        = new List<MineCartRandomEvent>();

    private MineCartRandomEvent previousEvent;
    private MineCartRandomEvent currentEvent;

    private Animator animator;
    /// <summary>
    /// Starts true so the first PickNextEvent is not blocked.
    /// </summary>
    private bool bAnimationFinished = true;


    protected override void Awake()
    {
        base.Awake();

        // Turns every event off so nothing is visible until the server picks one.
        if (randomEvents != null)
        {
            foreach (var item in randomEvents)
            {
                if (item)
                {
                    item.Unpick();
                }
            }
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        animator = GetComponent<Animator>();
        // Only the server runs the animator. Clients just receive the chosen event.
        if (animator)
            animator.enabled = networkObject.IsServer();

        if (networkObject.IsServer())
        {

            Shuffle();
            PickNextEvent();
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_CURRENT_EVENT = networkObject.RegisterRPC(ClientSetCurrentEvent);
    }

    /// <summary>
    /// Each pass swaps a random slot with slot 0. The parameter shadows the field. Moving the last
    /// played event to the end stops it repeating across rounds. For example, with A, B and C and C
    /// played last, the next round starts with A or B.
    /// </summary>
    void Shuffle(MineCartRandomEvent previousEvent = null)
    {
        queuedEvents.Clear();
        queuedEvents.AddRange(randomEvents);
        for (int i = 0; i < queuedEvents.Count; ++i)
        {
            var randomIndex = Random.Range(0, queuedEvents.Count);
            var temp = queuedEvents[randomIndex];
            queuedEvents[randomIndex] = queuedEvents[0];
            queuedEvents[0] = temp;
        }

        if (previousEvent)
        {
            queuedEvents.Remove(previousEvent);
            queuedEvents.Add(previousEvent);
        }
    }
    void PlayEvent(MineCartRandomEvent randomEvent)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        // The index travels as a byte, and clients map it back through their own randomEvents
        // array.
        int index = System.Array.FindIndex(randomEvents, x => x == randomEvent);
        if (index >= 0)
        {
            // Others leaves out the server, which applies the event locally on the next line.
            networkObject.SendRPC(RPC_CLIENT_SET_CURRENT_EVENT, RPCRecievers.Others, (byte)index);
            PlayEvent_Internal(randomEvent);
        }
    }

    void PlayEvent_Internal(MineCartRandomEvent randomEvent)
    {
        // The old event is turned off before the new one is turned on, and it is remembered as
        // previousEvent.
        if (currentEvent) currentEvent.Unpick();

        previousEvent = currentEvent;
        currentEvent = randomEvent;

        if (currentEvent) currentEvent.Pick();

        if(!string.IsNullOrEmpty(flybySound))
            RuntimeManager.PlayOneShotAttached(flybySound, gameObject);
    }



    void PickNextEvent()
    {
        // The flag blocks a new pick while the cart animation is still playing.
        if (networkObject == null || !networkObject.IsServer() || !bAnimationFinished)
            return;

        // Without an animator the flag stays true, but later picks still only happen through
        // OnAnimationFinished.
        if (animator)
        {
            animator.SetTrigger("tTrigger");
            bAnimationFinished = false;
        }

        // Passing currentEvent keeps the event that just played from starting the new round.
        if (queuedEvents.Count == 0)
            Shuffle(currentEvent);

        if (queuedEvents.Count > 0)
        {
            PlayEvent(queuedEvents[0]);
            queuedEvents.RemoveAt(0);
        }
    }

    IEnumerator WaitTillNextEvent()
    {
        // The float Random.Range includes both ends, so the defaults give a wait of 10 to 20
        // seconds.
        var time = Random.Range(minTime, maxTime);
        yield return new WaitForSeconds(time);

        PickNextEvent();
    }

    /// <summary>
    /// This is the only place that schedules the next pick. On a client the coroutine runs, but
    /// PickNextEvent stops at its server check.
    /// </summary>
    public void OnAnimationFinished()
    {
        bAnimationFinished = true;
        StartCoroutine(WaitTillNextEvent());
    }

    void ClientSetCurrentEvent(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        var index = reader.ReadByte();
        // A byte can never be negative, so only the upper bound check against the array length
        // matters.
        if (index >= 0 && index < randomEvents.Length)
        {
            var randomEvent = randomEvents[index];
            PlayEvent_Internal(randomEvent);
        }
    }
}
