/*
 * Pushes rigidbodies inside a trigger volume along the fan's up axis every physics step while the
 * fan is on, and plays the fan sound only while a gameplay camera is inside a separate sound
 * trigger. NetworkStart hooks the trigger events: the first body entering starts the force
 * coroutine and the last one leaving stops it. On the server, Set broadcasts a buffered on/off RPC
 * and starts or stops the coroutine and sound directly, because enter and camera events will not
 * fire again for things already inside. Set_Internal stores the flag and mirrors it to the
 * animator.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class FanPhysics : HawkNetworkBehaviour, IWobblySetBool
{
	private byte RPC_CLIENT_SET_ON;

	[SerializeField]
	private float upForce = 10f;

	[SerializeField]
	private bool bOn = true;

	[SerializeField]
	private RigidbodyTriggerEvent rigidbodyTriggerEvent;

	[SerializeField]
	private WobblyAudioCameraTrigger soundTrigger;

	[SerializeField]
	private WobblySoundEmitter fanSoundEmitter;

	[SerializeField]
	private Animator animator;

	/// <summary>
	/// Null when no force loop runs; each start checks or stops it first, so one loop runs at most.
	/// </summary>
	private Coroutine serverFixedUpdateCoroutine;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		rigidbodyTriggerEvent.onTriggerEnter.AddListener(OnRigidbodyEnter);
		rigidbodyTriggerEvent.onTriggerExit.AddListener(OnRigidbodyExit);
		soundTrigger.onFirstCameraEntered += OnSoundTriggerFirstCameraEnter;
		soundTrigger.onLastCameraExited += OnSoundTriggerLastCameraExit;
		// Play and stop here are driven by the camera trigger, and every play or stop call in this
		// class is skipped for an emitter that uses its own collider triggers.
		if (fanSoundEmitter.IsUsingColliderTriggers())
		{
			Debug.LogError("You must disable use collider triggers on the emitter");
		}
		Set_Internal(bOn);
	}

	public void Toggle()
	{
		Set(!bOn);
	}

	private void OnSoundTriggerFirstCameraEnter(GameplayCamera gameplayCamera)
	{
		if (bOn && fanSoundEmitter && !fanSoundEmitter.IsUsingColliderTriggers())
		{
			fanSoundEmitter.Play();
		}
	}

	private void OnSoundTriggerLastCameraExit(GameplayCamera gameplayCamera)
	{
		if (fanSoundEmitter && !fanSoundEmitter.IsUsingColliderTriggers())
		{
			fanSoundEmitter.Stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
		}
	}

	private void OnRigidbodyEnter(RigidbodyTriggerEvent triggerEvent, Rigidbody rigidbody)
	{
		// A count of 1 means this body is the first inside; later bodies join the list the running
		// loop already reads each step.
		if (bOn && triggerEvent.GetRigidbodies().Count == 1)
		{
			if (serverFixedUpdateCoroutine != null)
			{
				StopCoroutine(serverFixedUpdateCoroutine);
			}
			serverFixedUpdateCoroutine = StartCoroutine(ServerFixedUpdate());
		}
	}

	private void OnRigidbodyExit(RigidbodyTriggerEvent triggerEvent, Rigidbody rigidbody)
	{
		// The loop stops only when the last body has left.
		if (triggerEvent.GetRigidbodies().Count == 0 && serverFixedUpdateCoroutine != null)
		{
			StopCoroutine(serverFixedUpdateCoroutine);
			serverFixedUpdateCoroutine = null;
		}
	}

	private IEnumerator ServerFixedUpdate()
	{
		// One WaitForFixedUpdate is reused instead of allocating one every step.
		WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
		while (true)
		{
			yield return fixedUpdate;
			List<Rigidbody> rigidbodies = rigidbodyTriggerEvent.GetRigidbodies();
			// Recomputed every step so the push follows the fan if it rotates; with the default
			// force mode a body of mass 2 gains 5 m/s² from upForce 10, so heavier bodies rise
			// more slowly.
			Vector3 force = transform.up * upForce;
			// Walking backwards lets RemoveAt drop destroyed bodies without skipping the entry
			// after them.
			for (int i = rigidbodies.Count - 1; i >= 0; i--)
			{
				Rigidbody rigidbody = rigidbodies[i];
				if (rigidbody)
				{
					rigidbody.AddForce(force);
				}
				else
				{
					rigidbodies.RemoveAt(i);
				}
			}
		}
	}

	private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!info.sender.IsHost)
		{
			bool bValue = reader.ReadBoolean();
			Set_Internal(bValue);
			if (fanSoundEmitter && !fanSoundEmitter.IsUsingColliderTriggers())
			{
				if (!bValue)
				{
					fanSoundEmitter.Stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				}
				else if (soundTrigger && soundTrigger.ContainsCameras())
				{
					fanSoundEmitter.Play();
				}
			}
		}
	}

	public void Set(bool bValue)
	{
		// Only the server changes state, and only when the value really changes.
		if (bOn != bValue && networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_SET_ON, bClearBuffered: true, RPCRecievers.AllBuffered, bValue);
			Set_Internal(bValue);
			if (bValue)
			{
				// Bodies already inside will not raise enter events again, so the force loop is
				// started here if any are present.
				if (rigidbodyTriggerEvent && rigidbodyTriggerEvent.GetRigidbodies().Count > 0 && serverFixedUpdateCoroutine == null)
				{
					serverFixedUpdateCoroutine = StartCoroutine(ServerFixedUpdate());
				}
				// Sound starts only if a camera is already inside the sound trigger.
				if (soundTrigger && soundTrigger.ContainsCameras() && !fanSoundEmitter.IsUsingColliderTriggers())
				{
					fanSoundEmitter.Play();
				}
			}
			else
			{
				if (serverFixedUpdateCoroutine != null)
				{
					StopCoroutine(serverFixedUpdateCoroutine);
					serverFixedUpdateCoroutine = null;
				}
				if (fanSoundEmitter && !fanSoundEmitter.IsUsingColliderTriggers())
				{
					fanSoundEmitter.Stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				}
			}
		}
	}

	private void Set_Internal(bool bValue)
	{
		bOn = bValue;
		if (animator)
		{
			// Animator parameter name, which must match the controller.
			animator.SetBool("bOn", bValue);
		}
	}
}
