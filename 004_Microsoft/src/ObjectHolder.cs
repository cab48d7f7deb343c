/*
 * Snaps an accepted object into a holder and fixes it there with a FixedJoint, then tells every
 * peer whether something is attached. An object is accepted when its asset id matches one of the
 * acceptedPrefabs GUIDs. It is then released from grabs, moved to holderTransform, and jointed to
 * a kinematic rigidbody on this object. Two seconds later the joint's break force is lowered, so
 * the object can be pulled free. Unity's OnJointBreak then clears the slot and broadcasts the
 * detach. ClientSetConnected plays the sound and updates the state seen through IsObjectConnected
 * and onObjectConnectedChanged.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using UMod;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class ObjectHolder : HawkNetworkBehaviour
{
    byte RPC_CLIENT_SET_CONNECTED;

    [SerializeField]
    AssetReference[] acceptedPrefabs;
    [SerializeField]
    Transform holderTransform;
    [SerializeField]
    ColliderTriggerEvent triggerEvent;

    [SerializeField]
    [EventRef]
    string onAttachedSound;

    [SerializeField]
    [EventRef]
    string onUnattachedSound;

    [SerializeField]
    SoundRoomData soundRoom;

    /// <summary>
    /// Set when an object is attached; one assigned in the inspector counts as connected from the
    /// start.
    /// </summary>
    [SerializeField]
    HawkNetworkBehaviour placedObject;

    bool bObjectConnected;

    public System.Action<bool> onObjectConnectedChanged;

    /// <summary>
    /// Time of the last attach or detach, used as a two-second lockout on new attachments.
    /// </summary>
    float timeSinceLastPlaced;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_CONNECTED = networkObject.RegisterRPC(ClientSetConnected);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        triggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);

        if(placedObject && networkObject.IsServer())
        {
            // Announces a preassigned object so every client plays the attach sound and sets its
            // connected state.
            networkObject.SendRPC(RPC_CLIENT_SET_CONNECTED, RPCRecievers.All, true);
        }
    }

    private void OnJointBreak(float breakForce)
    {
        placedObject = null;
        timeSinceLastPlaced = Time.time;
        networkObject.SendRPC(RPC_CLIENT_SET_CONNECTED, RPCRecievers.All, false);
    }

    void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if(placedObject)
        {
            return;
        }

        // For example, a detach at t=10.0 makes every trigger entry up to t=12.0 be ignored, so a
        // freshly broken-off object is not grabbed straight back.
        if(Time.time - timeSinceLastPlaced <= 2.0f)
        {
            return;
        }

        var dynamicComponent = collider.GetComponentElseParent<DynamicObject>();

        if(dynamicComponent)
        {
            bool bFound = false;
            if (acceptedPrefabs != null)
            {
                for (int i = 0; i < acceptedPrefabs.Length; i++)
                {
                    if (acceptedPrefabs[i].AssetGUID == dynamicComponent.GetAssetIdRaw())
                    {
                        bFound = true;
                        break;
                    }
                }
            }

            // correct client body component
            if (bFound)
            {
                // Releases held grabs first, so no player keeps pulling on the object the joint is
                // about to fix.
                dynamicComponent.ForceUngrabAll();
                placedObject = dynamicComponent;

                var dynamicRigidbody = dynamicComponent.GetComponent<Rigidbody>();

                if (dynamicRigidbody)
                {
                    var holderRigidbody = gameObject.GetOrAddComponent<Rigidbody>();
                    if (holderRigidbody)
                    {
                        // Both transform and rigidbody pose are set before the joint is added, so
                        // the joint locks the object at the holder's pose.
                        dynamicRigidbody.transform.SetPositionAndRotation(holderTransform.position, holderTransform.rotation);
                        dynamicRigidbody.position = holderTransform.position;
                        dynamicRigidbody.rotation = holderTransform.rotation;

                        // Kinematic so the joined object cannot drag the holder around.
                        holderRigidbody.isKinematic = true;
                        var fixedJoint = holderRigidbody.gameObject.AddComponent<FixedJoint>();
                        if (fixedJoint)
                        {
                            fixedJoint.connectedBody = dynamicRigidbody;
                            // A new FixedJoint does not break by default, so the object stays
                            // locked for the first two seconds.
                            StartCoroutine(ChangeJointBreakToWeak(fixedJoint));
                        }
                    }
                }

                timeSinceLastPlaced = Time.time;
                networkObject.SendRPC(RPC_CLIENT_SET_CONNECTED, RPCRecievers.All, true);
            }
        }
    }

    IEnumerator ChangeJointBreakToWeak(FixedJoint joint)
    {
        yield return new WaitForSeconds(2.0f);
        if(joint)
        {
            // From here on, a pull above 100 breaks the joint and triggers OnJointBreak.
            joint.breakForce = 100;
        }
    }

    void ClientSetConnected(HawkNetReader reader, HawkRPCInfo info)
    {
        // Sent to all receivers, so the sender runs this handler too.
        var bConnected = reader.ReadBoolean();

        if(bConnected)
        {
            if(!string.IsNullOrEmpty(onAttachedSound))
            {
                WobblySoundRoomManager.PlayOneShot(soundRoom, onAttachedSound, holderTransform.position);
            }
        }
        else
        {
            if (!string.IsNullOrEmpty(onUnattachedSound))
            {
                WobblySoundRoomManager.PlayOneShot(soundRoom, onUnattachedSound, holderTransform.position);
            }
        }

        bObjectConnected = bConnected;
        onObjectConnectedChanged?.Invoke(bObjectConnected);
    }

    public bool IsObjectConnected()
    {
        return bObjectConnected;
    }
}
