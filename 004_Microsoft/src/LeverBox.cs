/*
 * Turns a physics lever's travel along its ConfigurableJoint into a pull amount and keeps grab
 * sound and pullable state in step over HawkNetworking RPCs. Awake fixes a reference point from
 * the joint's transform. Every third frame, Update measures the offset from that point, scales it
 * into value, and passes it to the FMOD "Amount" parameter and to onPullAmountChanged. The grab
 * and release callbacks count hands, switch the rigidbody between dynamic and kinematic, and tell
 * every peer to start or stop the looping pull sound. SetPullable runs only on the server, snaps
 * the lever back, and mirrors the state and its material to clients.
 */
using FMODUnity;
using HawkNetworking;
using ModWobblyLife;
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(HawkNetworkBehaviour))]
[RequireComponent(typeof(ConfigurableJoint))]
public class LeverBox : HawkNetworkSubBehaviour, IGrabInteract, IModGrabbable
{
    [SerializeField, EventRef]
    private string pullSound = "event:/Objects/MountainBase/ScienceMachine/Objects_ScienceMachine_Stg1_PullHandle";

    [SerializeField]
    private Renderer pullRenderer;
    [SerializeField]
    private int pullMaterialIndex;
    [SerializeField]
    private Material pullableMaterial;
    [SerializeField]
    private Material nonPullableMaterial;

    /// <summary>
    /// When set, value runs from -1 to 1 around the Awake position. Otherwise it runs from 0 to 1,
    /// measured from one end of the joint's travel.
    /// </summary>
    [SerializeField]
    private bool bMinusOneToOne;

    /// <summary>
    /// Stays invalid until a grab RPC creates it and is cleared on release, so isValid() tells
    /// whether the pull sound is running.
    /// </summary>
    private FMOD.Studio.EventInstance pullSoundInstance;

    /// <summary>
    /// Number of hands holding the lever. Only the 0→1 and 1→0 transitions change the rigidbody and
    /// send the grab RPC.
    /// </summary>
    private int grabCount = 0;
    private ConfigurableJoint configurableJoint;
    private bool bIsPullable = true;
    /// <summary>
    /// Kept so that SetPullable(false) can force every holding hand to let go.
    /// </summary>
    private List<RagdollHandJoint> grabbers = new List<RagdollHandJoint>();
    private Vector3 startPosition;
    private Vector3 forwardDirection;

    /// <summary>
    /// Last computed pull amount; Update refreshes it every third frame and GetValue returns it.
    /// </summary>
    private float value = 0.0f;
    public Action<float> onPullAmountChanged;

    //RPC
    private byte RPC_CLIENT_SET_ISPLAYERS_GRABBING;
    private byte RPC_CLIENT_SET_PULLABLE;

    private void Awake()
    {
        configurableJoint = GetComponent<ConfigurableJoint>();

        // The reference is taken from wherever the transform sits at Awake. In 0-to-1 mode it is
        // shifted back by the linear limit along the right axis, so that spot reads 0.
        if(!bMinusOneToOne)
            startPosition = configurableJoint.transform.position - configurableJoint.transform.right * configurableJoint.linearLimit.limit;
        else
        {
            startPosition = configurableJoint.transform.position;
            // The start position cancels out, so this is just the transform's right axis,
            // normalized; Update uses it to give the pull a sign.
            forwardDirection = (startPosition + configurableJoint.transform.right - startPosition).normalized;
        }
    }

    private void OnDestroy()
    {
        // A lever destroyed while still grabbed would otherwise leave its sound instance running,
        // so it is stopped at once and released.
        if (pullSoundInstance.isValid())
        {
            pullSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            pullSoundInstance.release();
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // The returned byte IDs are stored so that later SendRPC calls can address these handlers.
        RPC_CLIENT_SET_ISPLAYERS_GRABBING = networkObject.RegisterRPC(ClientSetIsPlayersGrabbing);
        RPC_CLIENT_SET_PULLABLE = networkObject.RegisterRPC(ClientSetPullable);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    private void Update()
    {
        // Running every third frame means value and the callback can lag the lever by up to two
        // frames.
        if (Time.frameCount % 3 == 0)
        {
            Vector3 difference = configurableJoint.transform.position - startPosition;
            float linearDistance = difference.magnitude;

            // Example with limit 0.5: in -1-to-1 mode, a 0.25 move against the right axis gives
            // 0.25/0.5 × -1 = -0.5. In 0-to-1 mode, a lever 0.75 from the start end gives 0.75/1.0
            // = 0.75.
            if (bMinusOneToOne)
            {
                float dot = Vector3.Dot(difference.normalized, forwardDirection);
                value = (linearDistance / configurableJoint.linearLimit.limit) * Mathf.Sign(dot);
            }
            else
                value = linearDistance / (configurableJoint.linearLimit.limit * 2);

			// The parameter is only fed while a grab has created the sound instance.
			if (pullSoundInstance.isValid())
				pullSoundInstance.setParameterByName("Amount", value);

			onPullAmountChanged?.Invoke(value);
        }
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        if (grabCount == 0)
        {
            var rb = GetComponent<Rigidbody>();
            if (rb)
                rb.isKinematic = false;

            // The trailing true is the flag that ClientSetIsPlayersGrabbing reads, so every peer
            // starts its pull sound.
            networkObject.SendRPC(RPC_CLIENT_SET_ISPLAYERS_GRABBING, true, RPCRecievers.All, true);
        }

        grabbers.Add(handJoint);

        grabCount++;
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // On the last release the rigidbody turns kinematic again, holding the lever where it was
        // let go, and peers are told to stop the sound.
        grabCount--;

        if (grabCount == 0)
        {
            var rb = GetComponent<Rigidbody>();
            if (rb)
                rb.isKinematic = true;

            networkObject.SendRPC(RPC_CLIENT_SET_ISPLAYERS_GRABBING, true, RPCRecievers.All, false);
        }

        // Remove leaves the list unchanged when the hand joint is not in it.
        grabbers.Remove(handJoint);
    }

    private void ClientSetPullable(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server has already applied the state in SetPullable, so it ignores its own
        // broadcast.
        if (networkObject.IsServer())
            return;

        bool bIsPullable = reader.ReadBoolean();

        SetPullable_Internal(bIsPullable);
    }

    private void ClientSetIsPlayersGrabbing(HawkNetReader reader, HawkRPCInfo info)
    {
        var bIsGrabbed = reader.ReadBoolean();
        if (bIsGrabbed)
        {
			// A repeated "grabbed" message while the sound is already playing does not create a
			// second instance.
			if (!pullSoundInstance.isValid())
			{
				pullSoundInstance = RuntimeManager.CreateInstance(pullSound);
				RuntimeManager.AttachInstanceToGameObject(pullSoundInstance, transform, GetComponent<Rigidbody>());
				pullSoundInstance.start();
			}
		}
        else
        {
            if (pullSoundInstance.isValid())
            {
                // Fades out, then releases. clearHandle makes isValid false, so the next grab
                // builds a fresh instance.
                pullSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                pullSoundInstance.release();
                pullSoundInstance.clearHandle();
            }
        }
	}

    public void SetPullable(bool bIsPullable)
    {
        // An unchanged state returns early, so the lever is not snapped back and no RPC is resent.
        if (this.bIsPullable == bIsPullable)
            return;
            
        if (networkObject == null || !networkObject.IsServer())
            return;

        SetPullable_Internal(bIsPullable);

        // Snaps the lever to startPosition: one end of travel in 0-to-1 mode, the Awake position
        // in -1-to-1 mode.
        Rigidbody rigidbody = GetComponent<Rigidbody>();
        if (rigidbody)
            rigidbody.position = startPosition;

        if (!bIsPullable)
        {
            for(int i = 0; i < grabbers.Count; i++)
            {
                // Entries whose hand joint has been destroyed test false and are skipped.
                if (grabbers[i])
                    grabbers[i].ForceUngrab();
            }
        }

        networkObject.SendRPC(RPC_CLIENT_SET_PULLABLE, RPCRecievers.All, bIsPullable);
    }

    private void SetPullable_Internal(bool bIsPullable)
    {
        this.bIsPullable = bIsPullable;

        if (pullRenderer)
        {
            Material material = bIsPullable ? pullableMaterial : nonPullableMaterial;
            if (material)
            {
                // sharedMaterials hands back an array, and changes take effect only when it is
                // assigned back. An index past the end skips the swap, for example index 2 on a
                // renderer with two materials.
                Material[] materials = pullRenderer.sharedMaterials;
                if (materials.Length > pullMaterialIndex)
                {
                    materials[pullMaterialIndex] = material;
                    pullRenderer.sharedMaterials = materials;
                }
            }
        }
    }

    public bool IsGrabbable()
    {
        return bIsPullable;
    }

    public float GetValue()
    {
        return value;
    }
}
