/*
 * Runs a networked countdown. The server sets the remaining time, and each peer that receives it
 * counts down in a coroutine that turns the hands, shrinks a sphere and drives a looping sound.
 * When the count reaches zero, the server broadcasts failure. Being in bad areas speeds up the
 * drain; the server sends that state as a byte counter stamped with a timestep, so out-of-order
 * updates can be dropped. Keys are detected by a server-only trigger, and other code reads the
 * sphere radius to decide who is near the clock.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class DreamAlarmClock : HawkNetworkSubBehaviour
{
	/// <summary>
	/// The final stretch, in seconds, over which the sphere's target radius falls linearly to zero.
	/// </summary>
	private const float SecondsForRadiusToGetSmaller = 5f;

	public System.Action<DreamAlarmClock> onRanOutOfTime;

	public System.Action<DreamAlarmClock> onTimeAdded;

	private byte RPC_CLIENT_SET_SECONDS_LEFT;

	private byte RPC_CLIENT_SET_BAD_AREA_MUL;

	private byte RPC_CLIENT_TRIGGER_BAD_AREA;

	private byte RPC_CLIENT_FAILED;

	[SerializeField]
	private Transform bigHandTransform;

	[SerializeField]
	private Transform littleHandTransform;

	[SerializeField]
	private Transform ringerTransform;

	[SerializeField]
	private Transform sphereRadiusTransform;

	[SerializeField]
	private ColliderTriggerEvent keyTriggerCollider;

	[SerializeField]
	private AssetReference keyPrefab;

	[SerializeField]
	private Animator animator;

	[SerializeField]
	[EventRef]
	private string clockSound = "event:/Objects/DreamMission/Objects_DreamMission_AlarmClock";

	[SerializeField]
	[EventRef]
	private string clockFailedOneshotSound = "event:/Objects/DreamMission/Objects_DreamMission_AlarmClock_Stops";

	[SerializeField]
	[EventRef]
	private string drainingOneshotSound = "event:/Objects/DreamMission/Objects_DreamMission_AlarmClock_Draining";

	[SerializeField]
	private NPCDialogScriptableObject[] badAreaDialogs;

	private float secondsLeft;

	private Coroutine secondsLeftCoroutine;

	/// <summary>
	/// Half the sphere's authored X scale, read before NetworkStart zeroes the scale, because the
	/// scale is treated as a diameter.
	/// </summary>
	private float defaultClockRadius;

	private float clockRadius;

	/// <summary>
	/// Bad-area counter: zero means outside, each further area adds one, and any non-zero value
	/// speeds up the drain.
	/// </summary>
	private byte badAreaMul;

	private float serverTimeSinceLastBadAreaDialog;

	private bool bFailed;

	private EventInstance clockInstance;

	/// <summary>
	/// Timestep of the last applied bad-area update; updates with an equal or older timestep are
	/// ignored.
	/// </summary>
	private ulong badAreaMulTimestep;

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_SECONDS_LEFT = networkObject.RegisterRPC(ClientSetSecondsLeft, RPCValidateMask.Server);
		RPC_CLIENT_SET_BAD_AREA_MUL = networkObject.RegisterRPC(ClientSetBadAreaMul, RPCValidateMask.Server);
		RPC_CLIENT_TRIGGER_BAD_AREA = networkObject.RegisterRPC(ClientTriggerBadArea, RPCValidateMask.Server);
		RPC_CLIENT_FAILED = networkObject.RegisterRPC(ClientFailed, RPCValidateMask.Server);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// Only the server listens for keys, so key use is decided in one place.
		if (networkObject.IsServer())
		{
			keyTriggerCollider.onTriggerEnter.AddListener(OnKeyTriggerEnter);
		}
		defaultClockRadius = sphereRadiusTransform.transform.localScale.x * 0.5f;
		sphereRadiusTransform.transform.localScale = Vector3.zero;
	}

	/// <summary>
	/// Called from an animation to undo one step of the addTimeAnim counter that
	/// ClientSetSecondsLeft raises.
	/// </summary>
	private void AnimationEvent_RemoveTime()
	{
		int integer = animator.GetInteger("addTimeAnim");
		integer--;
		animator.SetInteger("addTimeAnim", integer);
	}

	private System.Collections.IEnumerator UpdateSecondsLeft()
	{
		Vector3 euler = default(Vector3);
		// The sound instance survives restarts of this coroutine and is created only when no valid
		// one exists.
		if (!clockInstance.isValid() && !string.IsNullOrEmpty(clockSound))
		{
			clockInstance = RuntimeManager.CreateInstance(clockSound);
			RuntimeManager.AttachInstanceToGameObject(clockInstance, transform);
			clockInstance.start();
		}
		if (sphereRadiusTransform)
		{
			sphereRadiusTransform.gameObject.SetActive(true);
		}
		while (secondsLeft > 0f)
		{
			yield return null;
			if (badAreaMul > 0)
			{
				// Example: with badAreaMul 1 the clock drains 2 x 5 = 10 seconds per real second,
				// so 60 seconds last six; with 2 it drains 15 times faster.
				secondsLeft -= Time.deltaTime * (float)(badAreaMul + 1) * 5f;
			}
			else
			{
				secondsLeft -= Time.deltaTime;
			}
			// With zero as the minimum, a negative value comes back as zero, so this only floors
			// the time.
			secondsLeft = Mathf.Clamp(secondsLeft, 0f, secondsLeft);
			// The big hand turns 300 degrees per remaining second, and the little hand turns a
			// tenth of that.
			euler.z = 300f * secondsLeft;
			bigHandTransform.localEulerAngles = euler;
			euler.z = 300f * (secondsLeft * 0.1f);
			littleHandTransform.localEulerAngles = euler;
			euler.z = Mathf.Cos(Time.time * 30f) * 20f;
			ringerTransform.localEulerAngles = euler;
			float amount;
			// Example: 2.5 seconds left gives amount 0.5, so the target radius is half the
			// default; above five seconds the sphere stays full size.
			if (secondsLeft <= SecondsForRadiusToGetSmaller)
			{
				amount = secondsLeft / SecondsForRadiusToGetSmaller;
			}
			else
			{
				amount = 1f;
			}
			float b = Mathf.Lerp(0f, defaultClockRadius, amount);
			// Eases toward the target at ten per second instead of jumping, so the sphere shrinks
			// smoothly.
			clockRadius = Mathf.Lerp(clockRadius, b, Time.deltaTime * 10f);
			if (clockInstance.isValid())
			{
				clockInstance.setParameterByName("Amount", amount, ignoreseekspeed: false);
			}
			float diameter = clockRadius * 2f;
			sphereRadiusTransform.transform.localScale = new Vector3(diameter, diameter, diameter);
		}
		if (sphereRadiusTransform)
		{
			sphereRadiusTransform.gameObject.SetActive(false);
		}
		// Every peer running the countdown gets here, but only the server announces failure to all
		// peers.
		if (networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_FAILED, RPCRecievers.All);
		}
		if (clockInstance.isValid())
		{
			clockInstance.stop(STOP_MODE.ALLOWFADEOUT);
			clockInstance.release();
			clockInstance.clearHandle();
		}
	}

	/// <summary>
	/// Accepts only non-kinematic bodies whose network asset id matches the key prefab, then lets
	/// that key apply itself.
	/// </summary>
	private void OnKeyTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		if (collider.attachedRigidbody && !collider.attachedRigidbody.isKinematic)
		{
			HawkNetworkBehaviour hawkNetworkBehaviour = collider.GetComponentInParent<HawkNetworkBehaviour>();
			if (hawkNetworkBehaviour && hawkNetworkBehaviour.GetAssetIdRaw() == keyPrefab.AssetGUID && hawkNetworkBehaviour.gameObject.activeInHierarchy)
			{
				DreamAlarmClockKey key = hawkNetworkBehaviour.GetComponent<DreamAlarmClockKey>();
				if (key)
				{
					key.ServerUse(this);
				}
			}
		}
	}

	public void ServerSetTime(float seconds)
	{
		// Replaces the remaining time rather than adding to it; each peer restarts its countdown
		// from this value.
		secondsLeft = seconds;
		networkObject.SendRPC(RPC_CLIENT_SET_SECONDS_LEFT, bClearBuffered: true, RPCRecievers.All, secondsLeft);
	}

	public void OnServerEnteredBadArea()
	{
		if (networkObject != null && networkObject.IsServer())
		{
			// badAreaMul changes only in ClientSetBadAreaMul, so the next value builds on the last
			// one applied there.
			byte nextMul = (byte)(badAreaMul + 1);
			// A dialog plays only on the step from zero to one, and at most once per half second.
			if (nextMul == 1 && Time.time - serverTimeSinceLastBadAreaDialog >= 0.5f)
			{
				serverTimeSinceLastBadAreaDialog = Time.time;
				byte dialogIndex = (byte)UnityEngine.Random.Range(0, badAreaDialogs.Length);
				networkObject.SendRPC(RPC_CLIENT_TRIGGER_BAD_AREA, RPCRecievers.All, dialogIndex);
			}
			networkObject.SendRPC(RPC_CLIENT_SET_BAD_AREA_MUL, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), nextMul);
		}
	}

	public void OnServerExitedBadArea()
	{
		if (networkObject != null && networkObject.IsServer())
		{
			byte nextMul = 0;
			// Stops at zero, so extra exits leave the counter at zero.
			if (badAreaMul > 0)
			{
				nextMul = (byte)(badAreaMul - 1);
			}
			networkObject.SendRPC(RPC_CLIENT_SET_BAD_AREA_MUL, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), nextMul);
		}
	}

	private void OnDisable()
	{
		if (clockInstance.isValid())
		{
			clockInstance.stop(STOP_MODE.IMMEDIATE);
			clockInstance.release();
			clockInstance.clearHandle();
		}
	}

	private void OnDestroy()
	{
		if (clockInstance.isValid())
		{
			clockInstance.stop(STOP_MODE.IMMEDIATE);
			clockInstance.release();
			clockInstance.clearHandle();
		}
	}

	private void ClientFailed(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!string.IsNullOrEmpty(clockFailedOneshotSound))
		{
			RuntimeManager.PlayOneShotAttached(clockFailedOneshotSound, gameObject);
		}
		bFailed = true;
		onRanOutOfTime?.Invoke(this);
	}

	private void ClientTriggerBadArea(HawkNetReader reader, HawkRPCInfo info)
	{
		PlayerNPCDialog npcDialog = GetComponent<PlayerNPCDialog>();
		if (npcDialog)
		{
			byte dialogIndex = reader.ReadByte();
			if (badAreaDialogs != null && badAreaDialogs.Length > dialogIndex)
			{
				NPCDialogScriptableObject nPCDialogScriptableObject = badAreaDialogs[dialogIndex];
				if (nPCDialogScriptableObject)
				{
					npcDialog.PlayDialog(nPCDialogScriptableObject, NPCDialogType.Normal, bClearPrevious: false, this);
				}
			}
		}
	}

	private void ClientSetBadAreaMul(HawkNetReader reader, HawkRPCInfo info)
	{
		ulong timestep = reader.ReadUInt64();
		if (badAreaMulTimestep >= timestep)
		{
			return;
		}
		badAreaMulTimestep = timestep;
		byte previousMul = badAreaMul;
		badAreaMul = reader.ReadByte();
		// The draining sound plays only when the counter rises to one, not when it rises further.
		if (previousMul < badAreaMul && badAreaMul == 1 && !string.IsNullOrEmpty(drainingOneshotSound))
		{
			RuntimeManager.PlayOneShotAttached(drainingOneshotSound, gameObject);
		}
	}

	private void ClientSetSecondsLeft(HawkNetReader reader, HawkRPCInfo info)
	{
		secondsLeft = reader.ReadSingle();
		if (secondsLeftCoroutine != null)
		{
			StopCoroutine(secondsLeftCoroutine);
		}
		// A coroutine cannot start on an inactive object, so an inactive clock only stores the new
		// time.
		if (gameObject.activeInHierarchy)
		{
			secondsLeftCoroutine = StartCoroutine(UpdateSecondsLeft());
		}
		if (animator)
		{
			int integer = animator.GetInteger("addTimeAnim");
			integer++;
			animator.SetInteger("addTimeAnim", integer);
		}
		if (this)
		{
			onTimeAdded?.Invoke(this);
		}
	}

	public float GetSecondsLeft()
	{
		return secondsLeft;
	}

	public float GetClockRadius()
	{
		return clockRadius;
	}

	public bool IsInBadArea()
	{
		return badAreaMul != 0;
	}

	public bool IsFailed()
	{
		return bFailed;
	}
}
