/*
 * Rotates a Rigidbody door between closed and open angles about axisRotation over moveTime, driven
 * by the server and usable through IWobblySetBool.Set. Awake computes startRotation, the
 * zero-angle pose, from the scene pose. On the server, SetOpen stores the target and starts
 * MovingEnumerator. The coroutine tells the other clients to play the open or close sound and
 * slerps the body with MoveRotation on each fixed step.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;
using FMODUnity;

[RequireComponent(typeof(Rigidbody))]
public class ToggleDoor : HawkNetworkBehaviour, IWobblySetBool
{
    [SerializeField]
    private Vector3 axisRotation = Vector3.right;

    [SerializeField]
    private float closedAngle = 0.0f;

    [SerializeField]
    private float openAngle = 90;

    [SerializeField]
    private float moveTime = 1.0f;

    /// <summary>
    /// When true in the scene, the placed pose is treated as the open pose.
    /// </summary>
    [SerializeField]
    private bool bIsOpen = false;

    [SerializeField, EventRef]
    private string openSound;
    [SerializeField, EventRef]
    private string closeSound;

    private Coroutine movingCoroutine;
    private Quaternion startRotation;

    private byte RPC_CLIENT_PLAY_DOOR_SOUND;

    protected override void Awake()
    {
        base.Awake();

        if (bIsOpen)
        {
            // Removes the open rotation so that startRotation is the zero-angle pose. A door
            // placed at 90 degrees about X with openAngle 90 gets the unrotated pose.
            this.startRotation = transform.localRotation * Quaternion.Inverse(Quaternion.AngleAxis(openAngle, axisRotation));
        }
        else
        {
            this.startRotation = transform.localRotation;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        this.RPC_CLIENT_PLAY_DOOR_SOUND = networkObject.RegisterRPC(ClientPlayDoorSound);
    }

    public void Toggle()
    {
        SetOpen(!bIsOpen);
    }

    public void Set(bool bValue)
    {
        SetOpen(bValue);
    }

    public void SetOpen(bool bIsOpen)
    {
        if (null == this.networkObject
            || !this.networkObject.IsServer())
        {
            return;
        }

        if (null == this.movingCoroutine)
        {
            this.bIsOpen = bIsOpen;
            this.movingCoroutine = StartCoroutine(MovingEnumerator());
        }
    }

    private IEnumerator MovingEnumerator()
    {
        if (null == this.networkObject
            || !this.networkObject.IsServer())
        {
            yield break;
        }

        this.movingCoroutine = null;
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

        // The target is the parent's world rotation times startRotation times the chosen angle,
        // because MoveRotation takes a world rotation. With no parent, an unrotated start and
        // openAngle 90 about right, the target is 90 degrees about world X.
        Quaternion targetRotation = (transform.parent ? transform.parent.rotation : Quaternion.identity) * this.startRotation * Quaternion.AngleAxis(bIsOpen ? openAngle : closedAngle, axisRotation);

        Rigidbody rigidbody = GetComponent<Rigidbody>();

        float start = Time.time;
        Quaternion sRotation = rigidbody.rotation;

        // Sent to Others, so this method never plays the sound on the server.
        this.networkObject.SendRPC(RPC_CLIENT_PLAY_DOOR_SOUND, RPCRecievers.Others, bIsOpen);

        if (rigidbody)
        {
            float alpha = 0.0f;

            while (alpha <= 1.0f)
            {
                yield return fixedUpdate;

                // alpha passes 1 to end the loop, and Slerp clamps it, so the last step lands on
                // the target. With moveTime 1 and a 0.02 s fixed step, that is about 50 steps.
                alpha = (Time.time - start) / moveTime;

                rigidbody.MoveRotation(Quaternion.Slerp(sRotation, targetRotation, alpha));
            }
        }

        this.movingCoroutine = null;
    }

    private void ClientPlayDoorSound(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bIsOpen = reader.ReadBoolean();

        if (bIsOpen)
        {
            // A null or empty event name plays nothing.
            if (openSound != null && openSound.Length > 0)
            {
                RuntimeManager.PlayOneShot(openSound, transform.position);
            }
        }
        else
        {
            if (closeSound != null && closeSound.Length > 0)
            {
                RuntimeManager.PlayOneShot(closeSound, transform.position);
            }
        }
    }
}
