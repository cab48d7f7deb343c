/*
 * Slides a left and a right panel apart and back on the server, while clients get sounds,
 * particles and moving-state cues by RPC. Trigger callbacks track the game objects inside the
 * detection events: the first entry calls OpenDoors and the last exit calls CloseDoors when
 * bUseDetection is set. Those methods start a coroutine that broadcasts the new state, waits the
 * configured delay, then enables the component so that FixedUpdate interpolates the panels by
 * progress and disables the component at the end. The enabled flag therefore also means "moving",
 * and requests made mid-move can be stored in bPending/bPendOpening and replayed when motion
 * stops.
 */
using FMOD.Studio;
using FMODUnity;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using HawkNetworking;

/// <summary>
/// Automatic door used to automatic open for npc's and players
/// </summary>
[DisallowMultipleComponent]
public class AutomaticDoubleDoor : AutomaticDoor, IHawkNetworkSubBehaviour
{

    [SerializeField]
    private ColliderTriggerEvent[] detectionEvents;
    [SerializeField]
    private Transform leftDoor;
    [SerializeField]
    private Transform rightDoor;
    [SerializeField]
    private LayerMask allowedMask;
    /// <summary>
    /// Distance each panel travels: the left panel opens towards -closedDirection and the right
    /// panel towards +closedDirection.
    /// </summary>
    [SerializeField]
    private float openDistance = 1.5f;
    [SerializeField]
    private bool bUseDetection = true;
    /// <summary>
    /// When set, open and close requests made while the panels move are only stored, and
    /// FixedUpdate carries them out once motion ends.
    /// </summary>
    [SerializeField]
    private bool bWaitTillDoorHasFinishedMoving;
    [SerializeField]
    private Vector3 closedDirection = Vector3.forward;
    /// <summary>
    /// Progress per second, so a full move takes 1/doorSpeed seconds, for example 0.5 s at a speed
    /// of 2.
    /// </summary>
    [SerializeField]
    private float doorSpeed = 1f;
    /// <summary>
    /// Starting state; NetworkStart treats the current panel positions as the open or the closed
    /// pose according to this value.
    /// </summary>
    [SerializeField]
    private bool bIsOpen;

    /// <summary>
    /// Seconds the open and close coroutines wait after broadcasting before the panels start
    /// moving.
    /// </summary>
    [SerializeField]
    private float openDelay;
    [SerializeField]
    private float closeDelay;

    [SerializeField]
    [EventRef]
    [Tooltip("When door is opening (Should be a oneshot)")]
    private string openSoundStr;
    [SerializeField]
    [EventRef]
    [Tooltip("When door is closing (Should be a oneshot)")]
    private string closeSoundStr;
    [SerializeField]
    [EventRef]
    [Tooltip("When door has stopped moving (Should be a oneshot)")]
    private string stopSoundStr;
    [SerializeField]
    [EventRef]
    [Tooltip("When door is moving (Should be a looping sound)")]
    private string loopSoundStr;
    [SerializeField]
    private bool bLoopTriggerCue;

    [SerializeField]
    private BaseParticle[] openParticles;

    /// <summary>
    /// Holds game objects rather than colliders, so several colliders on one object count once.
    /// </summary>
    List<GameObject> objectsInTrigger = new List<GameObject>();
    /// <summary>
    /// Fraction of the current move that is done; 1 or more means finished, and Vector3.Lerp clamps
    /// values outside 0 to 1.
    /// </summary>
    float progress = 1f;

    /// <summary>
    /// Panels with a Rigidbody move in world space through MovePosition; panels without one get
    /// their localPosition written.
    /// </summary>
    private Rigidbody leftDoorRigidbody;
    private Rigidbody rightDoorRigidbody;

    private Vector3 leftDoorClosedPosition;
    private Vector3 rightDoorClosedPosition;

    private Vector3 leftDoorOpenPosition;
    private Vector3 rightDoorOpenPosition;

    byte RPC_CLIENT_SET_MOVING;
    byte RPC_CLIENT_SET_OPEN;

    /// <summary>
    /// Set in NetworkStart; until then FixedUpdate and the server-only methods do nothing.
    /// </summary>
    HawkNetworkObject networkObject;

    bool bMoving;

    public System.Action<bool> onMovingChanged;

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_MOVING = networkObject.RegisterRPC(ClientSetMoving);
        RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen);
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;

        if (detectionEvents != null)
        {
            foreach (ColliderTriggerEvent detectionEvent in detectionEvents)
            {
                detectionEvent.onTriggerEnter.AddListener(OnTriggerEntered);
                detectionEvent.onTriggerExit.AddListener(OnTriggerExited);
            }
        }

        if (leftDoor && rightDoor)
        {
            leftDoorRigidbody = leftDoor.GetComponent<Rigidbody>();
            rightDoorRigidbody = rightDoor.GetComponent<Rigidbody>();
            // Derives the missing pose from the current one. With closedDirection forward and
            // openDistance 1.5, a closed left panel at z=0 opens to z=-1.5, and a closed right
            // panel at z=2 opens to z=3.5.
            if (!bIsOpen)
            {
                leftDoorClosedPosition = leftDoor.localPosition;
                leftDoorOpenPosition = leftDoorClosedPosition + -closedDirection * openDistance;

                rightDoorClosedPosition = rightDoor.localPosition;
                rightDoorOpenPosition = rightDoorClosedPosition + closedDirection * openDistance;
            }
            else
            {
                leftDoorOpenPosition = leftDoor.localPosition;
                leftDoorClosedPosition = leftDoorOpenPosition + closedDirection * openDistance;

                rightDoorOpenPosition = rightDoor.localPosition;
                rightDoorClosedPosition = rightDoorOpenPosition - closedDirection * openDistance;
            }
            // MovePosition takes world coordinates, so the poses of Rigidbody panels are converted
            // from their parent's space, which needs the panel to have a parent.
            if (leftDoorRigidbody)
            {
                leftDoorClosedPosition = leftDoor.transform.parent.TransformPoint(leftDoorClosedPosition);
                leftDoorOpenPosition = leftDoor.transform.parent.TransformPoint(leftDoorOpenPosition);
            }
            if (rightDoorRigidbody)
            {
                rightDoorClosedPosition = rightDoor.transform.parent.TransformPoint(rightDoorClosedPosition);
                rightDoorOpenPosition = rightDoor.transform.parent.TransformPoint(rightDoorOpenPosition);
            }
        }


        BuyableHouseLock @lock = GetComponent<BuyableHouseLock>();
        if (@lock)
        {
            // If the door is already locked, Lock sets bIsLocked; its close request only takes
            // effect on the server with bUseDetection set.
            if(@lock.IsLocked())
            {
                Lock();
            }
            @lock.onLocked += Lock;
            @lock.onUnlocked += Unlock;
        }
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {

    }

    private void OnDestroy()
    {
        if (loopSoundInstance.isValid())
        {
            loopSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            loopSoundInstance.release();
        }
    }

    private void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }

        // Only the server moves the panels; clients do nothing here.
        if (networkObject.IsServer())
        {
            progress += Time.fixedDeltaTime * doorSpeed;
            Vector3 left, right;

            // The Lerp endpoints swap with bIsOpen, which is why a change of direction flips
            // progress to 1 - progress: a door 0.3 of the way open becomes 0.7 of the way from
            // open to closed, which is the same spot.
            if (bIsOpen)
            {
                left = Vector3.Lerp(leftDoorClosedPosition, leftDoorOpenPosition, progress);
                right = Vector3.Lerp(rightDoorClosedPosition, rightDoorOpenPosition, progress);
            }
            else
            {
                left = Vector3.Lerp(leftDoorOpenPosition, leftDoorClosedPosition, progress);
                right = Vector3.Lerp(rightDoorOpenPosition, rightDoorClosedPosition, progress);
            }

            if (leftDoorRigidbody)
            {
                leftDoorRigidbody.MovePosition(left);
            }
            else
            {
                leftDoor.localPosition = left;
            }

            if (rightDoorRigidbody)
            {
                rightDoorRigidbody.MovePosition(right);
            }
            else
            {
                rightDoor.localPosition = right;
            }

            // Disabling stops FixedUpdate and tells OpenDoors and CloseDoors that the panels are
            // no longer moving.
            if (progress >= 1f)
            {
                enabled = false;
                SetMoving(false);

                // Replays a request stored during the move, unless the door is already in that
                // state.
                if (bPending)
                {
                    if (bPendOpening)
                    {
                        if (!IsOpen())
                        {
                            OpenDoors();
                        }
                    }
                    else
                    {
                        if (IsOpen())
                        {
                            CloseDoors();
                        }
                    }
                    bPending = false;
                }
            }
        }
    }

    bool bIsLocked;

    /// <summary>
    /// The flag only blocks OpenDoors, so the close below still runs.
    /// </summary>
    public void Lock()
    {
        bIsLocked = true;
        OnLastTriggerExited();
    }
    public void Unlock()
    {
        bIsLocked = false;
        // Reopens at once if tracked objects stayed inside while locked, since the trigger list
        // keeps updating.
        if (objectsInTrigger.Count > 0)
        {
            OnFirstTriggerEntered();
        }
    }

    /// <summary>
    /// With bUseDetection off, triggers and locks never move the doors; only Set, Toggle and
    /// ToggleDoor do.
    /// </summary>
    void OnFirstTriggerEntered()
    {
        if (bUseDetection)
        {
            OpenDoors();
        }
    }

    void OnLastTriggerExited()
    {
        if (bUseDetection)
        {
            CloseDoors();
        }
    }

    public void ToggleDoor()
    {
        if (IsOpen())
        {
            CloseDoors();
        }
        else
        {
            OpenDoors();
        }
    }

    Coroutine openCloseCoroutine;
    public void OpenDoors()
    {

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        // bIsOpen turns true as soon as an open starts, so repeated calls during the open delay
        // are ignored.
        if (bIsOpen || bIsLocked)
        {
            return;
        }
        bPendOpening = true;
        bPending = true;
        // enabled is true while the panels move, so the request stays pending for FixedUpdate.
        if (bWaitTillDoorHasFinishedMoving && enabled)
        {
            return;
        }
        if (openCloseCoroutine != null)
            StopCoroutine(openCloseCoroutine);
        openCloseCoroutine = StartCoroutine(OpenOverTime());
    }

    public void CloseDoors()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // During the close delay bIsOpen is still true, so a second call restarts the coroutine
        // and its delay.
        if (!bIsOpen)
        {
            return;
        }
        bPendOpening = false;
        bPending = true;
        if (bWaitTillDoorHasFinishedMoving && enabled)
        {
            return;
        }
        if (openCloseCoroutine != null)
            StopCoroutine(openCloseCoroutine);
        openCloseCoroutine = StartCoroutine(CloseOverTime());
    }
    /// <summary>
    /// Finished means the last move reached its end and no open or close coroutine is waiting.
    /// </summary>
    public override bool HasFinished()
    {
        return progress >= 1f && openCloseCoroutine == null;
    }
    IEnumerator OpenOverTime()
    {
        networkObject.SendRPC(RPC_CLIENT_SET_OPEN, RPCRecievers.All, true);
        bIsOpen = true;
        // Opening flips direction and progress before the delay, so panels caught mid-close head
        // back towards open straight away.
        progress = 1f - progress;
        yield return new WaitForSeconds(openDelay);
        enabled = true;
        SetMoving(true);
        openCloseCoroutine = null;
    }

    IEnumerator CloseOverTime()
    {
        networkObject.SendRPC(RPC_CLIENT_SET_OPEN, RPCRecievers.All, false);
        // Closing changes bIsOpen and progress only after the delay, so until then the panels stay
        // open or keep moving as before.
        yield return new WaitForSeconds(closeDelay);
        bIsOpen = false;
        enabled = true;

        progress = 1f - progress;
        SetMoving(true);
        openCloseCoroutine = null;
    }

    void OnTriggerEntered(ColliderTriggerEvent triggetEvent, Collider collider)
    {
        if (!HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask))
        {
            return;
        }
        if (!objectsInTrigger.Contains(collider.gameObject))
        {
            // The predicates are checked only for objects not already tracked.
            if (!IsAllowedToOpen(collider))
                return;

            objectsInTrigger.Add(collider.gameObject);
            if (objectsInTrigger.Count == 1)
            {
                OnFirstTriggerEntered();
            }
        }
    }

    void OnTriggerExited(ColliderTriggerEvent triggetEvent, Collider collider)
    {
        if (!HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask))
        {
            return;
        }

        // An untracked object that is allowed still gets through, so the RemoveAll below can purge
        // destroyed entries.
        if (!objectsInTrigger.Contains(collider.gameObject) && !IsAllowedToOpen(collider))
            return;

        // Removes this object and any destroyed ones, which test false as Unity objects.
        if (objectsInTrigger.RemoveAll((GameObject x) => !x || x == collider.gameObject) > 0)
        {
            if (objectsInTrigger.Count == 0)
            {
                OnLastTriggerExited();
            }
        }
    }

    void ClientSetMoving(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }
        SetMoving_Internal(reader.ReadBoolean());
    }
    public override void Set(bool bValue)
    {
        if(bValue)
        {
            OpenDoors();
        }
        else
        {
            CloseDoors();
        }
    }

    public override void Toggle()
    {
        Set(!IsOpen());
    }

    void SetMoving(bool bMoving)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        if (this.bMoving == bMoving)
            return;
        networkObject.SendRPC(RPC_CLIENT_SET_MOVING, RPCRecievers.All, bMoving);
        SetMoving_Internal(bMoving);
    }
    void SetMoving_Internal(bool bMoving)
    {
        this.bMoving = bMoving;
        if (bMoving)
        {
            // The loop sound gets the door's position when it starts and is not moved afterwards.
            if (!loopSoundInstance.isValid() && !string.IsNullOrEmpty(loopSoundStr))
            {
                loopSoundInstance = RuntimeManager.CreateInstance(loopSoundStr);
                loopSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(this.transform.position));
                loopSoundInstance.start();
            }
        }
        else
        {
            if (loopSoundInstance.isValid())
            {
                // triggerCue lets the FMOD event play on past its sustain point instead of
                // stopping it.
                if (bLoopTriggerCue)
                    loopSoundInstance.triggerCue();
                else
                    loopSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                loopSoundInstance.release();
                // Clearing the handle makes isValid false, so the next move creates a new
                // instance.
                loopSoundInstance.clearHandle();
            }
            if (!string.IsNullOrEmpty(stopSoundStr))
            {
                RuntimeManager.PlayOneShot(stopSoundStr, this.transform.position);
            }
        }
        onMovingChanged?.Invoke(bMoving);
    }

    public System.Action onPreOpen;
    public System.Action onPreClose;

    /// <summary>
    /// There is no server check, so this runs on every peer that receives the RPC.
    /// </summary>
    void ClientSetOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        if (reader.ReadBoolean())
        {
            onPreOpen?.Invoke();

            if (!string.IsNullOrEmpty(openSoundStr))
            {
                RuntimeManager.PlayOneShot(openSoundStr, this.transform.position);
            }
            if(openParticles != null)
            {
                for (int i = 0; i < openParticles.Length; i++)
                {
                    openParticles[i].Play();
                }
            }
        }
        else
        {
            onPreClose?.Invoke();

            if (!string.IsNullOrEmpty(closeSoundStr))
            {
                RuntimeManager.PlayOneShot(closeSoundStr, this.transform.position);
            }
        }
    }

    public bool IsOpen()
    {
        return bIsOpen;
    }

    public GameObject GetGameObject()
    {
        return this.gameObject;
    }

    /// <summary>
    /// Request that FixedUpdate replays when a move ends: bPending says one exists, and
    /// bPendOpening says whether it is an open.
    /// </summary>
    bool bPendOpening, bPending;

    EventInstance loopSoundInstance;
}
