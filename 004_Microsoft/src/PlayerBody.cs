/*
 * Collects every RagdollPart under the body at Awake and listens to each part's grab and release
 * events, counting per grabbing character how many parts it holds. That count drives
 * GetPlayersGrabbingYou. The other methods apply one change (grabbable state, pose or velocity) to
 * every collected part in turn. Hands, feet and head come from the inspector and are only handed
 * out.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ragdoll root of a character, on the hip: holds the body's parts, hands, feet and head, moves
/// all parts' velocities together and knows which players are holding any of its parts.
/// </summary>
[DisallowMultipleComponent]
public class PlayerBody : MonoBehaviour
{
    [SerializeField]
    private RagdollHandJoint leftHand;

    [SerializeField]
    private RagdollHandJoint rightHand;

    [SerializeField]
    private RagdollFoot leftFoot;

    [SerializeField]
    private RagdollFoot rightFoot;

    [SerializeField]
    private RagdollPart head;

    private PlayerCharacter playerCharacter;
    private Rigidbody rigidbody;
    private List<RagdollPart> ragdollParts = new List<RagdollPart>();
    private Dictionary<PlayerCharacter, int> playersGrabbing = new Dictionary<PlayerCharacter, int>();

    private void Awake()
    {
        playerCharacter = GetComponentInParent<PlayerCharacter>();
        rigidbody = GetComponent<Rigidbody>();

        // Passing true includes inactive children, so parts disabled at startup still get the
        // listeners; parts added after Awake are not collected.
        GetComponentsInChildren<RagdollPart>(true, ragdollParts);
        for (int i = 0; i < ragdollParts.Count; i++)
        {
            ragdollParts[i].onGrabbed += OnPartGrabbed;
            ragdollParts[i].onReleased += OnPartReleased;
        }
    }

    private void OnPartGrabbed(RagdollPart part, RagdollHandJoint handJoint)
    {
        // A grab with no hand, or by a hand with no character, is not counted.
        PlayerCharacter grabber = handJoint ? handJoint.GetPlayerCharacter() : null;
        if (grabber)
        {
            // TryGetValue leaves count at 0 for a new grabber, so the first grab stores 1; a
            // player holding both head and hip stores 2.
            playersGrabbing.TryGetValue(grabber, out int count);
            playersGrabbing[grabber] = count + 1;
        }
    }

    private void OnPartReleased(RagdollPart part, RagdollHandJoint handJoint)
    {
        PlayerCharacter grabber = handJoint ? handJoint.GetPlayerCharacter() : null;
        if (grabber && playersGrabbing.TryGetValue(grabber, out int count))
        {
            // The entry is removed when its last hold is released, so any key means at least one
            // held part; a release by an uncounted grabber is ignored.
            if (count <= 1)
            {
                playersGrabbing.Remove(grabber);
            }
            else
            {
                playersGrabbing[grabber] = count - 1;
            }
        }
    }

    /// <summary>
    /// Every other player that holds at least one part of this body.
    /// </summary>
    public List<PlayerCharacter> GetPlayersGrabbingYou()
    {
        List<PlayerCharacter> players = new List<PlayerCharacter>();
        foreach (PlayerCharacter grabber in playersGrabbing.Keys)
        {
            // Skips this body's own character and any grabber that has been destroyed, which
            // Unity's bool check treats as false.
            if (grabber && grabber != playerCharacter)
            {
                players.Add(grabber);
            }
        }
        return players;
    }

    public void ForceLetGoEverything()
    {
        // Only this body's own hands let go; other players holding this body keep their grip.
        if (leftHand)
        {
            leftHand.ForceUngrab();
        }
        if (rightHand)
        {
            rightHand.ForceUngrab();
        }
    }

    public void SetGrabable(bool bGrabable)
    {
        for (int i = 0; i < ragdollParts.Count; i++)
        {
            if (ragdollParts[i])
            {
                ragdollParts[i].SetGrabable(bGrabable);
            }
        }
    }

    public void ResetBodyPose()
    {
        for (int i = 0; i < ragdollParts.Count; i++)
        {
            if (ragdollParts[i])
            {
                ragdollParts[i].ResetPose();
            }
        }
    }

    public void SetRagdollVelocity(Vector3 velocity)
    {
        for (int i = 0; i < ragdollParts.Count; i++)
        {
            // Every part gets the same velocity, so the ragdoll moves as one piece without
            // changing shape.
            Rigidbody partRigidbody = ragdollParts[i] ? ragdollParts[i].GetRigidbody() : null;
            if (partRigidbody)
            {
                partRigidbody.velocity = velocity;
            }
        }
    }

    /// <summary>
    /// Sets the upward speed of every part, keeping their horizontal speed.
    /// </summary>
    public void SetRagdollVelocityY(float velocityY)
    {
        for (int i = 0; i < ragdollParts.Count; i++)
        {
            Rigidbody partRigidbody = ragdollParts[i] ? ragdollParts[i].GetRigidbody() : null;
            if (partRigidbody)
            {
                Vector3 velocity = partRigidbody.velocity;
                velocity.y = velocityY;
                partRigidbody.velocity = velocity;
            }
        }
    }

    /// <summary>
    /// Moves the upward speed of every part towards velocityY by the fraction t.
    /// </summary>
    public void SetRagdollVelocityLerpY(float velocityY, float t)
    {
        for (int i = 0; i < ragdollParts.Count; i++)
        {
            Rigidbody partRigidbody = ragdollParts[i] ? ragdollParts[i].GetRigidbody() : null;
            if (partRigidbody)
            {
                Vector3 velocity = partRigidbody.velocity;
                // With t = 0.5, a part falling at -10 towards a target of 0 becomes -5; calling
                // this every frame closes the gap step by step.
                velocity.y = Mathf.Lerp(velocity.y, velocityY, t);
                partRigidbody.velocity = velocity;
            }
        }
    }

    public Vector3 GetCenterFeetPosition()
    {
        if (leftFoot && rightFoot)
        {
            // Midpoint of the two feet; if either foot is unassigned, this body's own position is
            // used.
            return (leftFoot.transform.position + rightFoot.transform.position) * 0.5f;
        }
        return transform.position;
    }

    public List<RagdollPart> GetRagdollParts()
    {
        return ragdollParts;
    }

    public PlayerCharacter GetPlayerCharacter()
    {
        return playerCharacter;
    }

    public Rigidbody GetRigidbody()
    {
        // Asked from the character's Awake, which may run before this one.
        if (!rigidbody)
        {
            rigidbody = GetComponent<Rigidbody>();
        }
        return rigidbody;
    }

    public RagdollHandJoint GetLeftHand()
    {
        return leftHand;
    }

    public RagdollHandJoint GetRightHand()
    {
        return rightHand;
    }

    public RagdollFoot GetLeftFoot()
    {
        return leftFoot;
    }

    public RagdollFoot GetRightFoot()
    {
        return rightFoot;
    }

    public RagdollPart GetHead()
    {
        return head;
    }
}
