/*
 * Stores balance settings for a ragdoll: a force level, an enabled flag and the hand joints among
 * its children. SetBalanceForce and ResetBalanceForce choose the level. SetBalanceEnabled stores
 * the flag and zeroes currentBalanceForce. IsIsGrabbingNonPlayerMoveable asks each hand joint in
 * turn.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class RagdollBalance : MonoBehaviour
{
    private const float Smoothing = 5;

    [SerializeField] Rigidbody chestRigidbody = default;
    [SerializeField] Rigidbody hipRigidbody = default;

    [SerializeField] RagdollBalanceForce defaultBalanceForce = RagdollBalanceForce.Force30;

    private RagdollHandJoint[] handJoints;

    private RagdollBalanceForce balanceForce;
    private float currentBalanceForce;
    private bool bBalanceEnabled = true;

    private void Awake()
    {
        ResetBalanceForce();
        // Seeds currentBalanceForce with the numeric value of the chosen enum member.
        currentBalanceForce = (int)balanceForce;
        handJoints = GetComponentsInChildren<RagdollHandJoint>();
    }

    private void FixedUpdate()
    {
    }

    public void SetBalanceEnabled(bool bBalanceEnabled)
    {
        this.bBalanceEnabled = bBalanceEnabled;
        currentBalanceForce = 0;
    }

    public void SetBalanceForce(RagdollBalanceForce balanceForce)
    {
        this.balanceForce = balanceForce;
    }

    public void ResetBalanceForce()
    {
        balanceForce = defaultBalanceForce;
    }

    /// <summary>
    /// Returns true as soon as any hand reports a grab, and false when there are no hand joints.
    /// </summary>
    public bool IsIsGrabbingNonPlayerMoveable()
    {
        bool bIsGrabbing = false;
        foreach (var handJoint in handJoints)
        {
            bIsGrabbing = handJoint.IsGrabbingNonPlayerMoveable();
            if (bIsGrabbing)
            {
                break;
            }
        }

        return bIsGrabbing;
    }
}
