/*
 * Attaches a wire end to a WireConnector with a ConfigurableJoint and eases it into place. Connect
 * creates the joint with locked linear motion and a slerp drive toward the connector's rotation.
 * FixedUpdate then shrinks the connected anchor toward the connector's origin. AfterMath locks
 * rotation and sets the break force after half a second, then notifies the connector a second
 * later. A joint break notifies the connector of the disconnect.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class WireEnd : MonoBehaviour
{
    const float BreakForce = 2400.0f;

    [SerializeField]
    private Transform connectedAnchor;

    private ConfigurableJoint connectedJoint;
    private WireConnector connectedConnector;

    private void FixedUpdate()
    {
        if (connectedJoint)
        {
            connectedJoint.autoConfigureConnectedAnchor = false;
            // Turns off auto-configure so the anchor Unity computed at connect time can be moved,
            // then pulls it toward zero by fixedDeltaTime each step. Example: an anchor 0.3 away
            // with a 0.02 s step reaches zero after 15 steps.
            connectedJoint.connectedAnchor = Vector3.MoveTowards(connectedJoint.connectedAnchor, Vector3.zero, Time.fixedDeltaTime);
        }
    }

    public void Connect(WireConnector connector)
    {
        if (connectedConnector)
        {
            return;
        }

        // Only one connection at a time: an existing joint or a null connector aborts.
        if (connectedJoint || !connector)
        {
            return;
        }

        Rigidbody connectedBody = connector.GetComponent<Rigidbody>();
        if (connectedBody)
        {
            connectedConnector = connector;

            Quaternion targetRotation = Quaternion.Inverse(connectedBody.transform.rotation);

            connectedJoint = gameObject.AddComponent<ConfigurableJoint>();

            connectedJoint.SetTargetRotationLocal(targetRotation, transform.localRotation);
            connectedJoint.connectedBody = connectedBody;
            JointDrive slerpDrive = connectedJoint.slerpDrive;
            slerpDrive.positionSpring = 1000;
            slerpDrive.positionDamper = 10;
            connectedJoint.slerpDrive = slerpDrive;
            connectedJoint.rotationDriveMode = RotationDriveMode.Slerp;

            connectedJoint.xMotion = connectedJoint.yMotion = connectedJoint.zMotion = ConfigurableJointMotion.Locked;

            // Configure connected Rigidbody
            connectedJoint.autoConfigureConnectedAnchor = true;
            // Auto-configure lets Unity compute the connected anchor from the current pose;
            // FixedUpdate then pulls that anchor in.
            connectedJoint.anchor = connectedAnchor.localPosition;

            StartCoroutine(AfterMath());
        }
    }

    private IEnumerator AfterMath()
    {
        // Set not grabbable till we snap into place
        GrabStat grabStat = GetComponentInParent<GrabStat>();
        if(grabStat)
        {
            grabStat.SetIsGrabbable(false);
        }

        // For the first 0.5 s rotation is free and there is no break force, so the slerp drive can
        // align the end.
        yield return new WaitForSeconds(0.5f);
        if (connectedJoint)
        {
            connectedJoint.breakForce = WireEnd.BreakForce;
            connectedJoint.angularXMotion = ConfigurableJointMotion.Locked;
            connectedJoint.angularYMotion = ConfigurableJointMotion.Locked;
            connectedJoint.angularZMotion = ConfigurableJointMotion.Locked;
        }

        // Grabbing resumes, and the connector is told about the wire, only 1.5 s after Connect.
        yield return new WaitForSeconds(1.0f);

        if(grabStat)
        {
            grabStat.SetIsGrabbable(true);
        }

        if (connectedConnector)
        {
            Wire wire = GetComponentInParent<Wire>();
            if (wire)
            {
                connectedConnector.OnWireConnected(wire, this);
            }
        }
    }

    /// <summary>
    /// Unity calls this when the joint breaks and then destroys the joint. Together with the
    /// cleared connector, that lets Connect run again.
    /// </summary>
    private void OnJointBreak(float breakForce)
    {
        if(connectedConnector)
        {
            Wire wire = GetComponentInParent<Wire>();
            if(wire)
            {
                connectedConnector.OnWireDisconnected(wire, this);
            }
        }
        connectedConnector = null;
    }

    // Getter

    public WireConnector GetConnectedConnector()
    {
        return connectedConnector;
    }
}
