/*
 * Runs a grabbable fire-truck hose end that hangs on a ConfigurableJoint. On the first grab the
 * server widens the joint's linear limit to maxHoseDistance, turns on the water and the drawn hose
 * line, and snaps the hose into the hand. On the last release the limit shrinks, the water stops
 * and, after SnapTime, the hose goes back to its anchor and the line turns off. Water and line
 * state are decided on the server: the public setters apply the change there and send it to the
 * other peers, whose RPC handlers apply the same internal change. When the hose belongs to an
 * original WorldDynamicObject, a grab first forces a replacement and then repeats the grab on the
 * matching hose of the new object.
 */
using System.Collections;
using UnityEngine;
using HawkNetworking;
[DisallowMultipleComponent]
[RequireComponent(typeof(ConfigurableJoint))]
public class FireTruckHose : GrabStat, IHawkNetworkSubBehaviour, IHandJointOverride
{
    /// <summary>
    /// Used in two places: as the delay before a released hose returns to its anchor, and as how
    /// long the line stays drawn after it is turned off.
    /// </summary>
    private const float SnapTime = 3f;
    private byte RPC_CLIENT_SET_WATER_ON;
    private byte RPC_CLIENT_SET_WIRE_ON;

    [SerializeField]
    private LineRenderer lineRenderer;
    [SerializeField]
    private Transform hoseStartTransform;
    [SerializeField]
    private BaseParticle waterParticleSystem;

    [SerializeField]
    private float maxHoseDistance = 10f;
    [SerializeField]
    private float pushBackForce = 10f;
    [SerializeField]
    private Transform handGrabPositionTransform;
    [SerializeField]
    private Transform hoseStartAnchorTransform;
    public HawkFuncBool isAllowedToTurnOnWater = new HawkFuncBool();
    /// <summary>
    /// Reused each frame as the two end points of the drawn hose, which avoids allocating a new
    /// array every Update.
    /// </summary>
    private Vector3[] positions = new Vector3[2];
    private HawkNetworkObject networkObject;
    private ConfigurableJoint joint;
    private Rigidbody rigidbody;

    private bool bWaterOn;
    private bool bWireOn;

    /// <summary>
    /// Time of the last water or line change; Update compares it with SnapTime to decide when to
    /// hide the line.
    /// </summary>
    private float timeSinceChanged;
    /// <summary>
    /// Time of the last grab or release; FixedUpdate applies the push-back only once 0.5 s has
    /// passed since then.
    /// </summary>
    private float timeSinceGrab;

    private Coroutine fixHoseUnderTruckCoroutine;
    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
        joint = GetComponent<ConfigurableJoint>();
        rigidbody = GetComponent<Rigidbody>();
        // The line and this component start switched off; SetWireOn_Internal turns both on, and
        // Update turns them off again.
        lineRenderer.enabled = false;
        enabled = false;
    }
    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_WATER_ON = networkObject.RegisterRPC(ClientSetWaterOn, RPCValidateMask.None);
        RPC_CLIENT_SET_WIRE_ON = networkObject.RegisterRPC(ClientSetWireOn, RPCValidateMask.None);
    }
    public void NetworkPost(HawkNetworkObject networkObject)
    {
    }

    private void OnDisable()
    {
        // Drops the stored handle; OnLastRelease starts a new return-to-start only when this
        // handle is null.
        fixHoseUnderTruckCoroutine = null;
    }
    protected override void OnFirstGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnFirstGrab(character, handJoint);
        timeSinceGrab = Time.time;

        WorldDynamicObject worldDynamicObject = GetComponentInParent<WorldDynamicObject>();
        // An original object is swapped for a replacement before the hose is used. This grab is
        // released and replayed on the matching hose one frame after the new object arrives.
        if(worldDynamicObject && worldDynamicObject.IsOrignalObject())
        {
            worldDynamicObject.onReplacement += delegate (HawkNetworkObject x)
            {
                HawkNetworkBehaviour netBehaviour = x.GetNetworkBehaviour();  
                if(netBehaviour)
                {
                    FireTruckHose[] unrealfireTruckHoses = netBehaviour.GetComponentsInChildren<FireTruckHose>();
                    FireTruckHose[] realHoses = netBehaviour.GetComponentsInChildren<FireTruckHose>();
                    FireTruckHose realHose = null;
                    if (unrealfireTruckHoses.Length != realHoses.Length)
                    {
                        return;
                    }
                    // Hoses are matched by their parent's name. If several parents share a name,
                    // the last match in the loop is chosen.
                    if (gameObject && gameObject.transform.parent)
                    {
                        for (int i = 0; i < realHoses.Length; i++)
                        {
                            Rigidbody newRigidbody = realHoses[i].GetComponentInChildren<Rigidbody>();
                            Rigidbody oldRigidbody = unrealfireTruckHoses[i].GetComponentInChildren<Rigidbody>();
                            if (newRigidbody && oldRigidbody)
                            {
                                newRigidbody.velocity = oldRigidbody.velocity;
                                newRigidbody.angularVelocity = oldRigidbody.angularVelocity;
                                newRigidbody.position = oldRigidbody.position;
                                newRigidbody.rotation = oldRigidbody.rotation;
                            }
                            if (realHoses[i].gameObject.transform.parent.name == gameObject.transform.parent.name)
                            {
                                realHose = realHoses[i];
                            }
                        }
                    }
                    netBehaviour.StartCoroutine(delayedGrab(realHose));

                    // Waits one frame so the replacement can finish setting up. If no matching
                    // hose was found, realHose is null and no grab happens.
                    IEnumerator delayedGrab(FireTruckHose realHose)
                    {
                        yield return null;
                        if (realHose)
                        {
                            realHose.OnFirstGrab(character, handJoint);
                        }
                    }
                }
            };
            handJoint.ForceUngrab();
            worldDynamicObject.ForceReplacement();
            // Returning here keeps the original object from snapping into the hand or turning on
            // water before it is replaced.
            return;
        }

        StartCoroutine(SnapHose(handJoint));
        if (joint)
        {
            SoftJointLimit linearLimit = joint.linearLimit;
            // Lets the hose end travel up to maxHoseDistance from the joint anchor while it is
            // held.
            linearLimit.limit = maxHoseDistance;
            joint.linearLimit = linearLimit;
        }

        SetWaterParticleOn(true);
        SetWireOn(true);
        // Cancels a pending return-to-start, so grabbing again within SnapTime of a release does
        // not pull the hose out of the hand.
        if (fixHoseUnderTruckCoroutine != null)
        {
            StopCoroutine(fixHoseUnderTruckCoroutine);
            fixHoseUnderTruckCoroutine = null;
        }
    }
    protected override void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnLastRelease(character, handJoint);
        timeSinceGrab = Time.time;
        if (joint)
        {
            SoftJointLimit linearLimit = joint.linearLimit;
            // Shrinks the allowed travel to almost nothing, which draws the released hose back
            // toward the joint anchor.
            linearLimit.limit = 0.001f;
            joint.linearLimit = linearLimit;
        }
        if (rigidbody)
        {
            rigidbody.detectCollisions = true;
        }
        SetWaterParticleOn(false);

        if(fixHoseUnderTruckCoroutine == null && gameObject.activeInHierarchy)
        {
            // Only one delayed return is queued, and only while the object is active, because a
            // coroutine cannot start on an inactive object.
            fixHoseUnderTruckCoroutine = StartCoroutine(FixHoseUnderTruck());
        }
    }
#region Networking
    /// <summary>
    /// Called from server to clients
    /// </summary>
    private void ClientSetWireOn(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server has already applied this change in the setter before sending, so it ignores
        // its own RPC.
        if (networkObject.IsServer())
        {
            return;
        }
        SetWireOn_Internal(reader.ReadBoolean());
    }
    /// <summary>
    /// Called from server to clients
    /// </summary>
    private void ClientSetWaterOn(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }
        SetWaterParticleOn_Internal(reader.ReadBoolean());
    }
#endregion Networking

#region Internal Functions
    public void SetWireOn(bool bOn)
    {
        // Only the server may change the line state. Clients receive the change through
        // ClientSetWireOn.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        if (bWireOn == bOn)
        {
            return;
        }
        SetWireOn_Internal(bOn);
        networkObject.SendRPC(RPC_CLIENT_SET_WIRE_ON, true, RPCRecievers.Others, bOn);
    }
    public void SetWaterParticleOn(bool bOn)
    {
        if(networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        if (bWaterOn == bOn)
        {
            return;
        }
        // The permission check applies only to turning the water on; turning it off is always
        // allowed.
        if (bOn && !isAllowedToTurnOnWater.Invoke())
        {
            return;
        }
        SetWaterParticleOn_Internal(bOn);
        networkObject.SendRPC(RPC_CLIENT_SET_WATER_ON, true, RPCRecievers.Others, bOn);
    }
    private void SetWaterParticleOn_Internal(bool bOn)
    {
        bWaterOn = bOn;
        timeSinceChanged = Time.time;
        if (waterParticleSystem)
        {
            if (bOn)
            {
                waterParticleSystem.Play();
            }
            else
            {
                waterParticleSystem.Stop();
            }
        }
    }
    private void SetWireOn_Internal(bool bOn)
    {
        bWireOn = bOn;
        timeSinceChanged = Time.time;
        // Enables the line and the component for both true and false. When the line is turned off,
        // Update hides it SnapTime later: for example, turned off at t = 10 s, it is hidden on the
        // first Update at t ≥ 13 s.
        lineRenderer.enabled = true;
        enabled = true;
    }
#endregion Internal Functions
    private IEnumerator FixHoseUnderTruck()
    {
        // Runs only after the last release, unless OnFirstGrab stops it first.
        yield return new WaitForSeconds(SnapTime);
        ReturnHoseToStart();
        fixHoseUnderTruckCoroutine = null;
    }
    private void Update()
    {
        if (!bWireOn)
        {
            if ((Time.time - timeSinceChanged) >= SnapTime)
            {
                enabled = false;
                lineRenderer.enabled = false;
            }
        }
        // The line runs from the hose's start point on the truck to the line renderer's own
        // position.
        positions[0] = hoseStartTransform.position;
        positions[1] = lineRenderer.transform.position;
        lineRenderer.positionCount = 2;
        lineRenderer.SetPositions(positions);
    }
    private void FixedUpdate()
    {
        // Waits half a second after a grab or release, then pushes the held hose backward along
        // its forward axis with pushBackForce. This runs only while the component is enabled.
        if ((Time.time - timeSinceGrab) >= 0.5f)
        {
            if (IsPlayersGrabbing())
            {
                rigidbody.AddForce(-rigidbody.transform.forward * pushBackForce);
            }
        }
    }
    private IEnumerator SnapHose(RagdollHandJoint handJoint)
    {
        WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();
        // Waits one physics step after the grab before moving the hose.
        yield return waitForFixedUpdate;
        if (handGrabPositionTransform && handJoint)
        {
            Vector3 handPosition = handJoint.GetAnchorTransform().position;
            // Points the hose along the hand anchor's forward direction, tilted slightly upward,
            // and copies that rotation to the rigidbody so the two agree.
            rigidbody.transform.forward = handJoint.GetAnchorTransform().forward + Vector3.up * 0.2f;
            rigidbody.rotation = rigidbody.transform.rotation;

            // Measured after the rotation change, so the offset from the hose origin to its grab
            // point reflects the new orientation; subtracting it from the hand position puts the
            // grab point on the hand.
            Vector3 relPos = handGrabPositionTransform.position - transform.position;
            rigidbody.transform.position = rigidbody.position = handPosition - relPos;
            rigidbody.velocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;

            // Binds the hand to the grab point instead of the spot the player first touched.
            handJoint.ForceGrab(handGrabPositionTransform.gameObject, handGrabPositionTransform.transform.localPosition, true);
        }
        yield break;
    }
    public void ReturnHoseToStart()
    {
        if (rigidbody && hoseStartAnchorTransform)
        {
            // Sets both the transform and the rigidbody pose and clears their velocities, so the
            // hose is placed at its anchor and does not keep moving.
            rigidbody.transform.SetPositionAndRotation(hoseStartAnchorTransform.position, hoseStartAnchorTransform.rotation);
            rigidbody.position = hoseStartAnchorTransform.position;
            rigidbody.rotation = hoseStartAnchorTransform.rotation;
            rigidbody.velocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;
        }
        // On the server this turns the line off, which starts the SnapTime countdown in Update.
        SetWireOn(false);
    }

    public bool IsDefault()
    {
        // True when no return-to-start is pending.
        return fixHoseUnderTruckCoroutine == null;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public bool IsPlayerNonMoveable()
    {
        return false;
    }
}
