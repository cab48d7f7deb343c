/*
 * Represents one rigidbody piece of a character ragdoll. Awake finds the owning character,
 * movement and anim target, records the start local pose and mass, and adjusts the solver
 * iterations and collision mode. Collisions go to the movement component, and explosions apply
 * force to the rigidbody. A list of the hand joints holding the part drives the first-grab and
 * last-release hooks. Unless the part is marked as the parent, it snaps back to its start local
 * pose whenever it drifts too far from it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ModWobblyLife;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class RagdollPart : MonoBehaviour, IGrabInteract, IModGrabbable, IExplode, IModExplode
{
    /// <summary>
    /// A squared distance, so 0.09 means 0.3 local units of drift.
    /// </summary>
    private const float MaxResetDistanceSqrt = 0.09f;

    public Action<RagdollPart, RagdollHandJoint> onGrabbed;
    public Action<RagdollPart, RagdollHandJoint> onReleased;
    public Action<RagdollPart, PlayerCharacter> onFirstGrabbed;
    public Action<RagdollPart, PlayerCharacter> onLastReleased;


    [SerializeField]private bool bParent;
    [SerializeField] private int solver = 255;


    protected PlayerCharacter playerCharacter;
    protected PlayerCharacterMovement playerCharacterMovement;
    protected RagdollAnimTarget animTarget;
    protected Rigidbody rigidbody;

    private float defaultMass;
    private Vector3 startPosition;
    private Quaternion startRotation;

    private bool bGrabable = true;
    private List<RagdollHandJoint> handJointGrabbing = new List<RagdollHandJoint>();


    void Awake()
    {
        rigidbody = GetComponent<Rigidbody>();
        playerCharacter = GetComponentInParent<PlayerCharacter>();
        playerCharacterMovement = GetComponentInParent<PlayerCharacterMovement>();
        animTarget = GetComponent<RagdollAnimTarget>();

        startPosition = transform.localPosition;
        startRotation = transform.localRotation;

        // Adds to the rigidbody's current solver iteration count rather than replacing it. With
        // the default of 255, a body set to 6 ends up at 261.
        rigidbody.solverIterations += solver;

        defaultMass = rigidbody.mass;
        rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (playerCharacterMovement)
        {
            playerCharacterMovement.OnRagdollCollisionEnter(this, collision);
        }
    }

    private void LateUpdate()
    {
        // Compares squared magnitudes to avoid a square root. A drift of 0.3 or more triggers a
        // full reset of position and rotation.
        if(!bParent && (transform.localPosition - startPosition).sqrMagnitude >= MaxResetDistanceSqrt)
        {
            ResetPose();
        }
    }

    public void Explode(ExplodeData data)
    {
        data.ApplyForce(rigidbody);
    }

    protected virtual void OnFirstGrab()
    {

    }

    protected virtual void OnLastRelease()
    {

    }

    #region Grabbable Interface
    /// <summary>
    /// onGrabbed fires for every grab. The first-grab hooks run only when no hand held the part
    /// before, because the joint is added to the list after the check.
    /// </summary>
    public virtual void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        onGrabbed?.Invoke(this, handJoint);

        if (handJointGrabbing.Count == 0)
        {
            OnFirstGrab();
            onFirstGrabbed?.Invoke(this, character);
        }
        handJointGrabbing.Add(handJoint);
    }

    public virtual void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        onReleased?.Invoke(this, handJoint);

        // The last-release hooks fire whenever the list is empty after removal.
        handJointGrabbing.Remove(handJoint);

        if (handJointGrabbing.Count == 0)
        {
            OnLastRelease();
            onLastReleased?.Invoke(this, character);
        }
    }

    #endregion

    /// <summary>
    /// A parent part is never moved back, in this method or in the position-only and rotation-only
    /// variants below.
    /// </summary>
    public void ResetPose()
    {
        if (!bParent)
        {
            transform.localPosition = startPosition;
            transform.localRotation = startRotation;
        }
    }
    public void ResetPose_PosOnly()
    {
        if (!bParent)
        {
            transform.localPosition = startPosition;
        }
    }
    public void ResetPose_RotOnly()
    {
        if (!bParent)
        {
            transform.localRotation = startRotation;
        }
    }

    public virtual bool IsGrabbable()
    {
        return bGrabable;
    }

    public void SetGrabable(bool bGrabable)
    {
        this.bGrabable = bGrabable;
    }

    /// <summary>
    /// Restores the mass recorded in Awake.
    /// </summary>
    public void DefaultMass()
    {
        if (rigidbody)
        {
            rigidbody.mass = defaultMass;
        }
    }

    public void SetMass(float mass)
    {
        if (rigidbody)
        {
            rigidbody.mass = mass;
        }
    }

    public PlayerCharacter GetPlayerCharacter()
    {
        return playerCharacter;
    }

    public Rigidbody GetRigidbody()
    {
        return rigidbody;
    }
}
