/*
 * Each frame, copies the target transform's local Euler angles into the ConfigurableJoint's
 * targetRotation. Each output axis can read any source axis and can be sign-flipped. The joint's
 * slerp drive is saved in Awake. StopTargeting replaces it with an all-zero drive so the joint no
 * longer pulls toward the target, and ResumeTargeting puts the saved drive back.
 */
using UnityEngine;

public class RagdollJointTargeter : MonoBehaviour
{
    private enum TargetAxis
    {
        X,
        Y,
        Z
    }

    [SerializeField]
    private Transform target;
    /// <summary>
    /// Selects which of the target's local Euler axes feeds the joint's x. The default is X, while
    /// y and z default to their own axes.
    /// </summary>
    [SerializeField]
    private TargetAxis xAxis;
    [SerializeField]
    private TargetAxis yAxis = TargetAxis.Y;
    [SerializeField]
    private TargetAxis zAxis = TargetAxis.Z;
    [SerializeField]
    private bool bXInverted;
    [SerializeField]
    private bool bYInverted;
    [SerializeField]
    private bool bZInverted;

    private Rigidbody rigidbody;
    private JointDrive previousSlerpDrive;
    private ConfigurableJoint joint;


    private void Awake()
    {
        joint = GetComponent<ConfigurableJoint>();
        rigidbody = GetComponent<Rigidbody>();
        // Captured once here, so ResumeTargeting always restores the drive from Awake, not any
        // drive set later.
        previousSlerpDrive = joint.slerpDrive;
    }

    public void StopTargeting()
    {
        joint.slerpDrive = new JointDrive();
    }

    public void ResumeTargeting()
    {
        joint.slerpDrive = previousSlerpDrive;
    }

    private void Update()
    {
        if (joint)
        {
            // Every component is overwritten below, so the vector only needs a starting value.
            Vector3 targeting = Vector3.zero;
            // For example, with xAxis set to Y, bXInverted set and a target local y of 30,
            // targeting.x becomes -30. localEulerAngles reports values from 0 to 360.
            targeting.x = GetTargetAxis(xAxis) * (bXInverted ? -1 : 1); 
            targeting.y = GetTargetAxis(yAxis) * (bYInverted ? -1 : 1); 
            targeting.z = GetTargetAxis(zAxis) * (bZInverted ? -1 : 1); 
            joint.targetRotation = Quaternion.Euler(targeting);
        }
    }

    private float GetTargetAxis(TargetAxis targetAxis)
    {
        if (target)
        {
            switch (targetAxis)
            {
                case TargetAxis.X: return target.localEulerAngles.x;
                case TargetAxis.Y: return target.localEulerAngles.y;
                case TargetAxis.Z: return target.localEulerAngles.z;
            }
        }

        // Returns 0 with no target, so all axes then aim at zero rotation.
        return 0;
    }
}
