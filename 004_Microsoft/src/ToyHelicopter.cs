/*
 * A grabbable toy helicopter whose propellers spin and whose looping sound plays while at least
 * one hand holds it. Grabs and releases are counted locally. On the server, the first grab and the
 * last release send the running state by RPC, and ClientHoldingState starts or stops the FMOD
 * instance and the propeller coroutine together.
 */
using HawkNetworking;
using UnityEngine;
using ModWobblyLife;
using FMODUnity;
using FMOD.Studio;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class ToyHelicopter : HawkNetworkSubBehaviour, IGrabInteract, IModGrabbable
{

    private const float PropSpeed = 800.0f;

    [SerializeField]
    private Transform topPropTransform;

    [SerializeField]
    private Transform sidePropTransform;

    [SerializeField]
    private string sound = "event:/Objects/Objects_ToyHelicopter";

    private WorldDynamicObject worldDynamicObject;

    private byte RPC_CLIENT_HOLDING_STATE;

    private int holding;
    private bool bRunning;
    private EventInstance soundInstance;

    private Coroutine updateCoroutine;

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_HOLDING_STATE = networkObject.RegisterRPC(ClientHoldingState);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        worldDynamicObject = GetComponent<WorldDynamicObject>();
    }

    private System.Collections.IEnumerator UpdateSpecial()
    {

        // Runs until ClientHoldingState stops it. Each frame, both propellers turn at 800° per
        // second scaled by the frame time, which is about 13.3° per frame at 60 frames per second.
        while(true)
        {

            yield return null;

            if (topPropTransform != null)
            {
                topPropTransform.rotation = topPropTransform.rotation * Quaternion.AngleAxis(Time.deltaTime * PropSpeed, Vector3.up);
            }

            if (sidePropTransform != null)
            {
                sidePropTransform.rotation = sidePropTransform.rotation * Quaternion.AngleAxis(Time.deltaTime * PropSpeed, Vector3.right);
            }

        }
    
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        
        holding++;

        // Only the change from 0 to 1 holder starts the helicopter, so a second hand grabbing does
        // nothing.
        if (holding == 1 && networkObject != null && networkObject.IsServer())
        {

            // An original world object only requests a replacement here and sends no start RPC.
            if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
            {
                worldDynamicObject.ForceReplacement();
                return;
            }

            networkObject.SendRPC(RPC_CLIENT_HOLDING_STATE, true, RPCRecievers.Others, true);
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
   
        holding--;

        // Clamped at zero so that extra releases cannot make a later single grab miss the change
        // from 0 to 1.
        if (holding < 0)
            holding = 0;

        if (holding == 0 && networkObject != null && networkObject.IsServer())
            networkObject.SendRPC(RPC_CLIENT_HOLDING_STATE, true, RPCRecievers.Others, false);
    }

    private void ClientHoldingState(HawkNetReader reader, HawkRPCInfo info)
    {

        bRunning = reader.ReadBoolean();
        if (bRunning)
        {

            // An existing valid instance is reused, so repeated running states do not stack
            // sounds.
            if (soundInstance.isValid() == false)
            {
                soundInstance = RuntimeManager.CreateInstance(sound);
                if (soundInstance.isValid())
                {
                    RuntimeManager.AttachInstanceToGameObject(soundInstance, transform, GetComponentInChildren<Rigidbody>());
                    soundInstance.start();
                }
            }

            // StartCoroutine fails on an inactive object, so the propellers spin only if the
            // object is active when the state arrives.
            if (updateCoroutine == null && gameObject.activeInHierarchy)
                updateCoroutine = StartCoroutine(UpdateSpecial());

        }
        else
        {

            if (soundInstance.isValid())
            {
                soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                soundInstance.release();
                // Clearing the handle makes isValid false, so the next running state creates a
                // fresh instance and OnDestroy skips this one.
                soundInstance.clearHandle();
            }

            if (updateCoroutine != null)
            {
                StopCoroutine(updateCoroutine);
                updateCoroutine = null;
            }

        }

    }

    public bool IsGrabbable()
    {
        return true;
    }
}
