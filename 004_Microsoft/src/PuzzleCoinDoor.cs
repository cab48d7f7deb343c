/*
 * Checks a coin dropped into one slot of the coin machine against the prefab the machine chose for
 * that slot. When a PuzzleCoin enters the trigger, a coroutine takes it from the players, snaps it
 * into the slot, freezes it and broadcasts a place RPC. After checkTime, and once a correct prefab
 * is assigned, it compares asset ids. A match opens the door, pins the coin to the slot and
 * broadcasts correct; a mismatch frees the coin, throws it out and broadcasts wrong. The RPC
 * handlers play sounds and raise onCorrect or onWrong for the machine, and ResetPuzzle later
 * releases the held coin and reopens the slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;
using UnityEngine.Events;
using UnityEngine.Animations;
using FMODUnity;

/// <summary>
/// Behaviour attached to one of the door inputs within the Puzzle Coin Machine
/// Holds a placement transform to place the coin
/// correctPrefab will be assigned by the puzzle machine based on the random code generated
/// </summary>
public class PuzzleCoinDoor : HawkNetworkSubBehaviour
{
    public Action<PuzzleCoinDoor> onCorrect;
    public Action<PuzzleCoinDoor> onWrong;

    [SerializeField]
    private AutomaticSingleDoor automaticSingleDoor;
    [SerializeField]
    private ColliderTriggerEvent colliderTriggerEvent;
    // this is the transform of the slot/placement where the puzzle coin is placed
    [SerializeField]
    private Transform coinPlacementTransform;
    [SerializeField]
    private float checkTime = 3f;
    [SerializeField]
    private HawkNetworkBehaviour correctPrefab;
    [SerializeField]
    private float wrongCoinForce = 10f;
    [SerializeField, EventRef]
    private string placeSound;
    [SerializeField, EventRef]
    private string correctSound;
    [SerializeField, EventRef]
    private string wrongSound;
    [SerializeField]
    private SoundRoomData soundRoom;
    [SerializeField]
    private Transform wrongCoinForceDirection;

    /// <summary>
    /// Non-null while a check or reset is running; new coins are ignored until it is cleared.
    /// </summary>
    private Coroutine coroutine;
    private bool bComplete;
    /// <summary>
    /// The last coin placed here; it is kept after the check so ResetPuzzle and OnDestroy can still
    /// act on it.
    /// </summary>
    private DynamicObject currentDynamicObject;

    private byte RPC_CLIENT_ON_CORRECT;
    private byte RPC_CLIENT_ON_WRONG;
    private byte RPC_CLIENT_ON_PLACE;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ON_CORRECT = networkObject.RegisterRPC(ClientOnCorrect);
        RPC_CLIENT_ON_WRONG = networkObject.RegisterRPC(ClientOnWrong);
        RPC_CLIENT_ON_PLACE = networkObject.RegisterRPC(ClientOnPlace);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (colliderTriggerEvent)
        {
            colliderTriggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }
    }

    private void OnDestroy()
    {
        // A coin still held by the slot has its network object destroyed along with the door.
        if (currentDynamicObject)
        {
            currentDynamicObject.networkObject.Destroy();
        }
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Ignores entries while busy, after a correct coin, or before the network object exists.
        if (coroutine != null || bComplete || networkObject == null)
        {
            return;
        }
        var dynObj = collider.gameObject.GetComponentElseParent<DynamicObject>();
        // The DynamicObject may be found on the collider or a parent, but PuzzleCoin must sit on
        // the same GameObject as that DynamicObject.
        if (dynObj && dynObj.gameObject.GetComponent<PuzzleCoin>())
        {
            coroutine = StartCoroutine(StartCheckProcess(dynObj));
        }
    }

    private IEnumerator StartCheckProcess(DynamicObject dynamicObject)
    {
        currentDynamicObject = dynamicObject;
        // Players' grips are released first, so nobody can pull the coin out while it is frozen in
        // the slot.
        dynamicObject.ForceUngrabAll();

        var rb = dynamicObject.GetRigidbody();
        if (rb)
        {
            if (coinPlacementTransform)
            {
                // Both the Rigidbody pose and the Transform are set, so the coin sits in the slot
                // at once and not only after the next physics step.
                rb.position = coinPlacementTransform.position;
                rb.rotation = coinPlacementTransform.rotation;
                rb.transform.SetPositionAndRotation(coinPlacementTransform.position, coinPlacementTransform.rotation);
            }
            rb.isKinematic = true;
        }

        networkObject.SendRPC(RPC_CLIENT_ON_PLACE, RPCRecievers.All);

        yield return new WaitForSeconds(checkTime);

        // Waits frame by frame until the machine has called SetCorrectPrefab, so a coin placed
        // before codes exist is not judged against nothing.
        while (!correctPrefab)
        {
            yield return null;
        }

        bool bCorrect = false;
        if (dynamicObject)
        {
            // Matching is by asset id, so any instance spawned from the chosen prefab counts as
            // correct.
            bCorrect = dynamicObject.GetAssetId() == correctPrefab.GetAssetId();
        }

        if (bCorrect)
        {
            bComplete = true;

            if (automaticSingleDoor)
            {
                automaticSingleDoor.OpenDoor();

                // The constraint keeps the coin's pose tied to the slot transform with full
                // weight; it is added only when a door is assigned.
                var parentConstraint = dynamicObject.gameObject.AddComponent<ParentConstraint>();
                if (parentConstraint)
                {
                    ConstraintSource constraintSource = new()
                    {
                        sourceTransform = coinPlacementTransform,
                        weight = 1f
                    };
                    parentConstraint.AddSource(constraintSource);
                    parentConstraint.constraintActive = true;
                }
            }
            networkObject.SendRPC(RPC_CLIENT_ON_CORRECT, RPCRecievers.All);
        }
        else
        {
            rb = dynamicObject.GetRigidbody();
            if (rb)
            {
                rb.isKinematic = false;
                if (wrongCoinForceDirection)
                {
                    rb.AddForce(wrongCoinForceDirection.forward * wrongCoinForce, ForceMode.Impulse);
                    // Example: with wrongCoinForce 10 the coin gets an impulse of 10 along the
                    // direction's forward and a spin impulse of (10, 10, 10).
                    rb.AddTorque(new Vector3(1, 1, 1) * wrongCoinForce, ForceMode.Impulse);
                }
            }
            networkObject.SendRPC(RPC_CLIENT_ON_WRONG, RPCRecievers.All);
        }

        // A 2 s cooldown keeps the slot busy so the thrown coin cannot re-enter and be checked
        // again at once.
        yield return new WaitForSeconds(2f);

        coroutine = null;
    }

    public void ResetPuzzle()
    {
        // Stopping an unfinished check means its correct or wrong RPC is never sent.
        if (coroutine != null)
        {
            StopCoroutine(coroutine);
        }
        coroutine = StartCoroutine(ResetPuzzle_Enumerator());
    }

    private IEnumerator ResetPuzzle_Enumerator()
    {
        // Undoes a correct placement by removing the constraint, then unfreezes the coin and
        // throws it out like a wrong coin.
        if (currentDynamicObject)
        {
            var parentConstraint = currentDynamicObject.GetComponent<ParentConstraint>();
            if (parentConstraint)
            {
                parentConstraint.constraintActive = false;
                Destroy(parentConstraint);
            }

            var rb = currentDynamicObject.GetRigidbody();
            if (rb)
            {
                rb.isKinematic = false;

                if (wrongCoinForceDirection)
                {
                    rb.AddForce(wrongCoinForceDirection.forward * wrongCoinForce, ForceMode.Impulse);
                    rb.AddTorque(new Vector3(1, 1, 1) * wrongCoinForce, ForceMode.Impulse);
                }
            }
        }

        yield return new WaitForSeconds(2f);

        // All state is cleared only after the 2 s wait, so coins entering during the reset are
        // ignored.
        bComplete = false;
        coroutine = null;
        currentDynamicObject = null;
    }

    private void ClientOnCorrect(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(correctSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, correctSound, transform.position);
        }

        // Raised on every peer that receives the RPC, so listeners count results locally on each
        // peer.
        onCorrect?.Invoke(this);
    }

    private void ClientOnWrong(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(wrongSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, wrongSound, transform.position);
        }

        onWrong?.Invoke(this);
    }

    private void ClientOnPlace(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(placeSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, placeSound, transform.position);
        }
    }

    /// <summary>
    /// Called by the machine after each code generation; it replaces any earlier prefab.
    /// </summary>
    public void SetCorrectPrefab(HawkNetworkBehaviour correctPrefab)
    {
        this.correctPrefab = correctPrefab;
    }
}
