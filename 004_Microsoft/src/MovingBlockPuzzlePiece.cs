/*
 * Keeps a movable block kinematic except while someone holds it, and plays a dragging sound while
 * it moves. GrabStat's first-grab and last-release events switch the Rigidbody between physics and
 * kinematic; Lock makes those switches do nothing until Unlock. Update samples the position every
 * 0.1 s. It starts one FMOD instance attached to the block when the block has moved, and stops and
 * releases that instance when it has not.
 */
using FMODUnity;
using UnityEngine;

/// <summary>
/// the component that holds the logic about the blocks under the center block that can be moved around
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(GrabStat))]
public class MovingBlockPuzzlePiece : MonoBehaviour
{
    [SerializeField, EventRef]
    private string movingSound = "event:/Objects/Objects_RockDragging";
    private const float PositionInterval = 0.1f;

    private Vector3 previousPosition;
    private float time;
    private FMOD.Studio.EventInstance movingInstance;
    private Rigidbody rigidbody;
    private GrabStat grabStat;
    private bool bLocked;

    private void Awake()
    {
        rigidbody = GetComponent<Rigidbody>();
        previousPosition = transform.position;

        grabStat = GetComponent<GrabStat>();
        if (grabStat)
        {
            grabStat.onFirstGrab += OnFirstGrab;
            grabStat.onLastRelease += OnLastRelease;
        }

        // Runs the release handler by hand with unused null arguments so the block starts
        // kinematic before anyone grabs it.
        OnLastRelease(null, null);
    }

    private void OnLastRelease(PlayerCharacter arg1, RagdollHandJoint arg2)
    {
        SetIsKinematic(true);
    }

    private void OnFirstGrab(PlayerCharacter arg1, RagdollHandJoint arg2)
    {
        SetIsKinematic(false);
    }

    private void OnDestroy()
    {
        StopMovingSound();
    }

    private void Update()
    {
        if (Time.time - time >= PositionInterval)
        {
            time = Time.time;
            var currPosition = transform.position;
            // A 0.01 unit move per 0.1 s sample means about 0.1 units per second is needed to keep
            // the sound going; slower drift stops it.
            if (Vector3.Distance(currPosition, previousPosition) >= 0.01f)
            {
                previousPosition = currPosition;
                PlayMovingSound();
            }
            else
            {
                StopMovingSound();
            }
        }
    }

    private void PlayMovingSound()
    {
        // A valid handle means the sound is already playing, so no second instance is created
        // while the block keeps moving.
        if (movingInstance.isValid())
        {
            return;
        }

        movingInstance = RuntimeManager.CreateInstance(movingSound);
        if (movingInstance.isValid())
        {
            RuntimeManager.AttachInstanceToGameObject(movingInstance, transform, rigidbody);
            movingInstance.start();
        }
    }

    private void StopMovingSound()
    {
        if (!movingInstance.isValid())
        {
            return;
        }
        movingInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        movingInstance.release();
        // Clearing the handle makes isValid false, so the next move creates a fresh instance and a
        // second stop does nothing.
        movingInstance.clearHandle();
    }

    public void SetIsKinematic(bool bIsKinematic)
    {
        // While locked, grab and release leave isKinematic as it was when Lock was called.
        if (bLocked)
        {
            return;
        }

        if (rigidbody)
        {
            rigidbody.isKinematic = bIsKinematic;
        }
    }

    public void Lock()
    {
        bLocked = true;
    }

    public void Unlock()
    {
        bLocked = false;
    }
}
