/*
 * Turns a grabbable jackhammer on and off. On the first grab, a coroutine applies alternating
 * vertical impulses and asks the server to start the sound. The last release stops both.
 * NetworkStart captures the network object. Sound state travels through one RPC: on is buffered,
 * and off is sent, then the buffer is cleared. Scene network objects skip all of this.
 */
using System.Collections;
using FMOD.Studio;
using HawkNetworking;
using UnityEngine;

public class JackHammer : GrabStat, IHawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_ON;

    [SerializeField]
    private Rigidbody rigidbody;
    [SerializeField]
    private ConfigurableJoint configurableJoint;
    [SerializeField]
    private float force = 1f;
    [SerializeField]
    private float interval = 0.1f;
    [SerializeField]
    [FMODUnity.EventRef]
    private string sound = "event:/Objects/ConstructionJob/Objects_Jackhammer";

    private Coroutine hammerCoroutine;
    private Quaternion startRotation;
    private EventInstance instance;
    /// <summary>
    /// Null until NetworkStart runs, which is why ServerSetSoundOn checks it.
    /// </summary>
    private HawkNetworkObject networkObject;

    private void Awake()
    {
        // Stores the inverse of the resting local rotation, which is used as the joint's target in
        // the animation loop.
        startRotation = Quaternion.Inverse(transform.localRotation);
    }

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
    }

    private void OnDestroy()
    {
        // Stops and releases a sound that is still playing when the object is destroyed.
        if (instance.isValid())
        {
            instance.stop(STOP_MODE.IMMEDIATE);
            instance.release();
        }
    }

    protected override void OnFirstGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnFirstGrab(character, handJoint);
        // Jackhammers placed in the scene neither hammer nor make sound.
        if (networkObject.IsSceneNetworkObject())
        {
            return;
        }
        if (hammerCoroutine != null)
        {
            StopCoroutine(hammerCoroutine);
            hammerCoroutine = null;
        }
        ServerSetSoundOn(true);
        hammerCoroutine = StartCoroutine(JackHammerAnimation());
    }

    protected override void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnLastRelease(character, handJoint);
        if (networkObject.IsSceneNetworkObject())
        {
            return;
        }
        if (hammerCoroutine != null)
        {
            StopCoroutine(hammerCoroutine);
            hammerCoroutine = null;
        }
        ServerSetSoundOn(false);
    }

    private IEnumerator JackHammerAnimation()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        // Cached and reused. interval is read once, so a change takes effect only on the next
        // grab.
        WaitForSeconds seconds = new WaitForSeconds(interval);
        bool bUp = true;
        while (true)
        {
            yield return seconds;
            // Waits the interval, then aligns to the physics step before applying force.
            yield return fixedUpdate;
            Vector3 up = transform.up;
            // Keeps only the vertical part of up. For example, up (0.6, 0.8, 0) becomes (0, 0.8,
            // 0), so a tilted hammer pushes more weakly, and always straight up or down.
            up.x = 0f;
            up.z = 0f;
            if (bUp)
            {
                // Multiplying by mass makes the velocity change equal to force times that vertical
                // component, whatever the body's mass.
                rigidbody.AddForce(up * force * rigidbody.mass, ForceMode.Impulse);
            }
            else
            {
                rigidbody.AddForce(up * -force * rigidbody.mass, ForceMode.Impulse);
            }
            bUp = !bUp;
            // Identity times startRotation is startRotation, so each cycle resets the joint to the
            // stored rotation.
            configurableJoint.targetRotation = Quaternion.identity * startRotation;
        }
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }
        bool bOn = reader.ReadBoolean();
        SetSoundOn_Internal(bOn);
    }

    private void ServerSetSoundOn(bool bOn)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        if (bOn)
        {
            // On is buffered for later joiners, and off returns early here.
            networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.AllBuffered, bOn);
            return;
        }
        networkObject.SendRPC(RPC_CLIENT_SET_ON, RPCRecievers.All, bOn);
        // Removes the buffered on message so players who join later do not start a stopped hammer.
        networkObject.ClearBuffered(RPC_CLIENT_SET_ON);
    }

    private void SetSoundOn_Internal(bool bOn)
    {
        if (bOn)
        {
            // Skips creation when a sound already exists, so repeated on messages never stack
            // instances.
            if (!instance.isValid() && !string.IsNullOrEmpty(sound))
            {
                instance = FMODUnity.RuntimeManager.CreateInstance(sound);
                FMODUnity.RuntimeManager.AttachInstanceToGameObject(instance, transform, rigidbody);
                instance.start();
            }
        }
        else if (instance.isValid())
        {
            instance.stop(STOP_MODE.ALLOWFADEOUT);
            instance.release();
            // Clearing the handle makes isValid false, so the next on creates a fresh instance.
            instance.clearHandle();
        }
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
