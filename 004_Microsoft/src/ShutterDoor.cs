/*
 * Animates a roller shutter by moving its local Y scale toward a closed or an open value, with the
 * open state decided on the server and sent to clients by RPC. The server calls ToggleDoor or
 * ServerSetShutterOpen, which broadcasts the new state. ClientSetOpen accepts that state only from
 * the host, stores it and starts UpdateEnumerator if no animation is running. The coroutine plays
 * an FMOD event attached to the transform while it steps the scale, then triggers the event's cue
 * and releases it. When the enclosing WorldDynamicObject is replaced, OnReplacement copies the
 * state, the scale and any running animation onto the replacement's ShutterDoor.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

[DisallowMultipleComponent]
[RequireComponent(typeof(MeshFilter))]
public class ShutterDoor : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Rate in Y-scale units per second, passed to MoveTowards as the per-frame step after scaling
    /// by the frame time.
    /// </summary>
    [SerializeField]
    private float shutterSpeed = 1.5f;

    [SerializeField]
    private float openYScale;

    [SerializeField]
    private float closedYScale = 1.0f;

    [SerializeField, EventRef]
    private string sound = "event:/Objects/Objects_RollerShutter";

    /// <summary>
    /// The target state, not the current pose: while the coroutine runs, the scale may still be
    /// between the two values.
    /// </summary>
    private bool bIsOpen;
    private FMOD.Studio.EventInstance soundInstance;
    private WorldDynamicObject worldDynamicObject;

    /// <summary>
    /// The RPC id assigned in RegisterRPCs. It must be set before ServerSetShutterOpen sends
    /// anything.
    /// </summary>
    private byte RPC_CLIENT_SET_OPEN;

    /// <summary>
    /// Holds a value only while an animation runs. IsMoving reads it, and UpdateEnumerator clears
    /// it when the target is reached.
    /// </summary>
    private Coroutine updaeCoroutine;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // The Y scale is truncated to an int before the comparison, so any Y from 0 up to just
        // under 1 counts as open when openYScale is 0.
        this.bIsOpen = (int)transform.localScale.y == openYScale;
        worldDynamicObject = GetComponentInParent<WorldDynamicObject>();
        if (worldDynamicObject)
        {
            // Subscribing lets a replacement copy of this object inherit the door's state through
            // OnReplacement.
            worldDynamicObject.onReplacement += OnReplacement;
        }
    }

    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        var replacementNetworkBehaviour = replacementObject.GetNetworkBehaviour();
        if(replacementNetworkBehaviour)
        {
            // The door is searched among the children of the replacement's network behaviour, not
            // on the behaviour itself.
            var replacementToggleDoor = replacementNetworkBehaviour.GetComponentInChildren<ShutterDoor>();
            if(replacementToggleDoor)
            {
                replacementToggleDoor.Set(this);
            }
        }
    }

    private IEnumerator UpdateEnumerator()
    {
        bool bIsFinished = false;
        // A sound instance is created only when no valid one exists, so restarting the coroutine
        // never stacks a second event.
        if (!soundInstance.isValid())
        {
            soundInstance = RuntimeManager.CreateInstance(sound);
            RuntimeManager.AttachInstanceToGameObject(soundInstance, transform, null);
            soundInstance.start();
        }

        while (!bIsFinished)
        {
            // bIsOpen is read again on every frame, so a state change during a move turns the
            // shutter around without restarting the coroutine or the sound.
            yield return null;

            if (!bIsOpen)
            {
                Vector3 scale = transform.localScale;

                // MoveTowards lands exactly on the target, so this check succeeds on the frame
                // after the last step.
                if (Mathf.Approximately(scale.y, closedYScale))
                {
                    bIsFinished = true;
                    continue;
                }
                else
                {
                    // At shutterSpeed 1.5 and a 0.02 s frame, each step is 0.03, so going from 0
                    // to 1 takes 34 frames.
                    scale.y = Mathf.MoveTowards(scale.y, closedYScale, shutterSpeed * Time.deltaTime);
                    transform.localScale = scale;
                }
            }
            else
            {
                Vector3 scale = transform.localScale;

                if (Mathf.Approximately(scale.y, openYScale))
                {
                    bIsFinished = true;
                    continue;
                }
                else
                {
                    scale.y = Mathf.MoveTowards(scale.y, openYScale, shutterSpeed * Time.deltaTime);
                    transform.localScale = scale;
                }
            }
        }

        // triggerCue lets the event play past its cue, and release frees the event once it
        // finishes. clearHandle makes isValid false so the next move creates a fresh instance.
        if (soundInstance.isValid())
        {
            soundInstance.triggerCue();
            soundInstance.release();
            soundInstance.clearHandle();
        }

        updaeCoroutine = null;
    }

    public void ToggleDoor()
    {
        // Only the server toggles. Calls made on clients do nothing.
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        ServerSetShutterOpen(!bIsOpen);
    }

    public void ServerSetShutterOpen(bool bIsOpen)
    {
        // Compared against the state last received through the RPC, so requesting the current
        // state sends nothing.
        if (this.bIsOpen == bIsOpen)
        {
            return;
        }

        if (null == this.networkObject
            || !this.networkObject.IsServer())
        {
            return;
        }

        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        // Replaceable objects that are not the original copy are never driven from here.
        if (worldDynamicObject
            && worldDynamicObject.IsAllowedToBeReplaced()
            && !worldDynamicObject.IsOrignalObject())
        {
            return;
        }

        // Sent to All, so the server also runs ClientSetOpen and animates its own copy.
        networkObject.SendRPC(RPC_CLIENT_SET_OPEN, true, RPCRecievers.All, bIsOpen);
    }

    /// <summary>
    /// Takes the state and scale of the replaced door. A new animation starts only if the old door
    /// was still moving.
    /// </summary>
    private void Set(ShutterDoor shutter)
    {
        if (shutter)
        {
            this.bIsOpen = shutter.bIsOpen;
            transform.localScale = shutter.transform.localScale;

            if (shutter.updaeCoroutine != null)
            {
                this.updaeCoroutine = StartCoroutine(UpdateEnumerator());
            }
        }
    }

    public bool IsMoving()
    {
        return updaeCoroutine != null;
    }

    public bool IsOpen()
    {
        return bIsOpen;
    }

    public bool IsClosed()
    {
        return !bIsOpen;
    }

    private void OnDisable()
    {
        // Clears the handle so IsMoving reports false and the next ClientSetOpen starts a new
        // coroutine.
        updaeCoroutine = null;

        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    private void ClientSetOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        // State sent by any sender other than the host is ignored.
        if(!info.sender.IsHost)
        {
            return;
        }

        bIsOpen = reader.ReadBoolean();

        // A coroutine that is already running picks up the new bIsOpen on its next frame, so a
        // second one is not started.
        if(updaeCoroutine == null)
        {
            updaeCoroutine = StartCoroutine(UpdateEnumerator());
        }
    }
}
