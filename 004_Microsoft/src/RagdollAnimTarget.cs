/*
 * Drives a ragdoll bone's ConfigurableJoint toward the local rotation of an animated target
 * transform. Awake builds a table of JointDrive presets that differ in spring, then starts
 * targeting with defaultDrive. On non-server peers the component is then disabled, so Update does
 * not run there. On the server, Update acts at most 30 times a second: a physics-driven body gets
 * a new joint target rotation, while a kinematic one has its rotation copied directly.
 * StartTargeting and StopTargeting do nothing while any lock object is held.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(ConfigurableJoint))]
public class RagdollAnimTarget : MonoBehaviour
{
    /// <summary>
    /// About 0.033 s, so at 60 fps the joint target is refreshed roughly every other frame.
    /// </summary>
    private const float UpdateJointInterval = 1 / 30f;
    public enum DriveType { Drive0, Drive120, Drive300, Drive500, Drive1000, Drive2000, Drive4000, Drive8000, Drive16000 }

    [SerializeField] private DriveType defaultDrive = DriveType.Drive300;
    [SerializeField] private bool bX = true;
    [SerializeField] private bool bYZ = true;
    [SerializeField] private float positionDamper = 0.1f;

    [SerializeField] Transform target = default;

    /// <summary>
    /// Duplicates are allowed and List.Remove drops one occurrence, so an object locked twice must
    /// be unlocked twice.
    /// </summary>
    private List<object> targetLocks = new List<object>();
    private JointDrive drive0, drive120, drive300, drive500, drive1000, drive2000, drive4000, drive8000, drive16000;
    private Rigidbody rigidbody;
    private ConfigurableJoint joint;
    private Quaternion startingRotation;

    private bool bTargeting;
    private float time;
    private bool bIsHip;

    private HawkNetworkManager networkManager;

    /// <summary>
    /// Remembered so that repeating the active drive can be skipped.
    /// </summary>
    private DriveType previousSetDrive;

    protected virtual void Awake()
    {
        CreateDrives();

        networkManager = HawkNetworkManager.DefaultInstance;
        rigidbody = GetComponent<Rigidbody>();
        joint = gameObject.GetComponent<ConfigurableJoint>();
        // The component-to-bool conversion is true when a PlayerBody sits on this object.
        bIsHip = GetComponent<PlayerBody>();
        if (target)
        {
            // Inverse of the target's initial local rotation, so target.localRotation *
            // startingRotation is identity until the target turns.
            startingRotation = Quaternion.Inverse(target.localRotation);
        }

        StartTargeting();

        // The joint is still configured before the component is disabled on non-server peers.
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            enabled = false;
        }
    }

    private void CreateDrives()
    {
        // drive0 has no spring and a damper of 2. Every other preset copies the JointDrive struct
        // from drive120, so they use the serialized positionDamper (0.1 by default).
        drive0 = new JointDrive() { positionSpring = 0, positionDamper = 2f, maximumForce = 10000 };
        drive120 = drive0;
        drive120.positionDamper = positionDamper;
        drive120.positionSpring = 120;
        drive300 = drive120;
        drive300.positionSpring = 300;
        drive500 = drive120;
        drive500.positionSpring = 500;
        drive1000 = drive120;
        drive1000.positionSpring = 1000;
        drive2000 = drive120;
        drive2000.positionSpring = 2000;
        drive4000 = drive120;
        drive4000.positionSpring = 4000;
        drive8000 = drive120;
        drive8000.positionSpring = 8000;
        drive16000 = drive120;
        drive16000.positionSpring = 16000;
    }

    public void StartTargeting(DriveType? driveType = null)
    {
        // A call with no argument binds to this overload, while a plain DriveType argument binds
        // to the one below.
        if (driveType != null)
        {
            StartTargeting((DriveType)driveType, false);
        }
        else
        {
            StartTargeting(defaultDrive, false);
        }
    }

    public void StartTargeting(DriveType driveType, bool bApplyDefault = false)
    {
        // Any held lock freezes the current drive.
        if (targetLocks.Count > 0)
            return;

        // Requesting the active drive again, such as Drive300 twice, changes nothing.
        if (bTargeting && driveType == previousSetDrive)
            return;

        bTargeting = true;

        // With bApplyDefault the drive becomes the default for later argument-less calls.
        if (bApplyDefault)
        {
            defaultDrive = driveType;
        }

        previousSetDrive = driveType;

        if (joint)
        {
            SoftJointLimitSpring linearLimitSpring = new SoftJointLimitSpring() { spring = 0, damper = 0 };

            SetDrive(GetDrive(driveType));
            joint.linearLimitSpring = linearLimitSpring;
            joint.rotationDriveMode = RotationDriveMode.Slerp;
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.targetAngularVelocity = Vector3.zero;
            joint.configuredInWorldSpace = false;
            joint.enablePreprocessing = false;
            joint.swapBodies = true;
        }
    }

    public void StopTargeting()
    {
        if (targetLocks.Count > 0)
            return;

        if (!bTargeting)
            return;

        // previousSetDrive is left as is, but the cleared flag lets the next StartTargeting apply
        // even the same drive.
        bTargeting = false;

        if (joint)
        {
            SoftJointLimitSpring linearLimitSpring = new SoftJointLimitSpring() { spring = 0, damper = 0 };

            // Drive0 removes the spring and keeps only damping, so the joint stops pulling toward
            // the target.
            SetDrive(GetDrive(DriveType.Drive0));
            joint.linearLimitSpring = linearLimitSpring;
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.targetAngularVelocity = Vector3.zero;
            joint.configuredInWorldSpace = false;
            joint.enablePreprocessing = false;
            joint.swapBodies = true;
        }
    }

    protected virtual void Update()
    {
        float timeUpdate = Time.time;
        if (timeUpdate - time >= UpdateJointInterval)
        {
            time = timeUpdate;

            // A kinematic body ignores joint forces, so on the server its rotation is copied from
            // the target instead.
            if (rigidbody.isKinematic == false)
            {
                joint.targetRotation = target.localRotation * startingRotation;
            }
            else
            {
                if (networkManager.IsServer())
                {
                    ForceApply();
                }
            }
        }
    }

    public void ForceApply()
    {
        // The hip bone is never rotated directly.
        if (!bIsHip)
        {
            transform.localRotation = target.localRotation;
            rigidbody.rotation = transform.rotation;
        }
    }

    private void SetDrive(JointDrive jointDrive)
    {
        if (!joint)
            return;

        // Only when both flags are set does a single slerp drive apply; otherwise the same drive
        // goes to both the X and YZ angular drives.
        if (bX && bYZ)
        {
            joint.rotationDriveMode = RotationDriveMode.Slerp;
            joint.slerpDrive = jointDrive;
        }
        else
        {
            joint.rotationDriveMode = RotationDriveMode.XYAndZ;
            joint.angularXDrive = joint.angularYZDrive = jointDrive;
        }
    }

    public JointDrive GetDrive(DriveType driveType)
    {
        switch (driveType)
        {
            case DriveType.Drive0: return drive0;
            case DriveType.Drive120: return drive120;
            case DriveType.Drive300: return drive300;
            case DriveType.Drive500: return drive500;
            case DriveType.Drive1000: return drive1000;
            case DriveType.Drive2000: return drive2000;
            case DriveType.Drive4000: return drive4000;
            case DriveType.Drive8000: return drive8000;
            case DriveType.Drive16000: return drive16000;
            // An unlisted value yields an all-zero JointDrive.
            default: return default(JointDrive);
        }
    }

    public void LockTarget(object targetLock)
    {
        targetLocks.Add(targetLock);
    }
    public void UnlockTarget(object targetLock)
    {
        targetLocks.Remove(targetLock);
    }
}
