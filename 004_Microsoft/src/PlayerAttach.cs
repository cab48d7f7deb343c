using UnityEngine;

/// <summary>
/// Fixes one part of a character's ragdoll (hip, head or chest) to another rigidbody with a
/// joint, optionally without collisions between the two.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class PlayerAttach : MonoBehaviour
{
    private FixedJoint joint;
    private Rigidbody attached;
    private bool bIgnoringCollision;

    public void Attach(Rigidbody attach, bool ignoreCollision = false)
    {
        if (!attach)
        {
            return;
        }

        ForceUnattach();

        joint = gameObject.AddComponent<FixedJoint>();
        joint.connectedBody = attach;
        attached = attach;

        bIgnoringCollision = ignoreCollision;
        if (ignoreCollision)
        {
            SetIgnoreCollision(attach, true);
        }
    }

    /// <summary>
    /// Lets go only when attached to the given rigidbody.
    /// </summary>
    public void Unattach(Rigidbody attach)
    {
        if (attach && attach == attached)
        {
            ForceUnattach();
        }
    }

    public void ForceUnattach()
    {
        if (joint)
        {
            Destroy(joint);
        }
        joint = null;

        if (bIgnoringCollision && attached)
        {
            SetIgnoreCollision(attached, false);
        }
        bIgnoringCollision = false;
        attached = null;
    }

    private void SetIgnoreCollision(Rigidbody other, bool bIgnore)
    {
        Collider[] ownColliders = GetComponentsInChildren<Collider>();
        Collider[] otherColliders = other.GetComponentsInChildren<Collider>();
        for (int i = 0; i < ownColliders.Length; i++)
        {
            for (int j = 0; j < otherColliders.Length; j++)
            {
                Physics.IgnoreCollision(ownColliders[i], otherColliders[j], bIgnore);
            }
        }
    }

    private void OnDestroy()
    {
        ForceUnattach();
    }
}
