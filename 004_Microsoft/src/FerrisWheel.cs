/*
 * Turns a wheel rigidbody about its x axis on the server while running and moves the karts to
 * fixed offsets around it, and stops itself RunningTime seconds after being started. Network
 * callbacks come from the StaticObject component and are registered in Awake. Clients do not
 * simulate: LateUpdate places karts from the wheel's synced transform. SetRunning records the
 * start time, broadcasts state to others from the server, and starts or releases the looping sound
 * on each peer.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(StaticObject))]
[RequireComponent(typeof(HawkTransformSync))]
public class FerrisWheel : MonoBehaviour
{
	/// <summary>
	/// Degrees per second; a full 60-second run turns the wheel 600 degrees, about 1.7 turns.
	/// </summary>
	private const float RotationSpeed = 10f;

	/// <summary>
	/// Seconds from the last SetRunning call until the server stops the wheel.
	/// </summary>
	private const float RunningTime = 60f;

	private byte RPC_CLIENT_STATE_RUNNING;

	[SerializeField]
	private Rigidbody wheelRigidbody;

	[SerializeField]
	private Rigidbody[] kartsRigidbody;

	[SerializeField]
	[EventRef]
	private string ferrisWheelSound = "event:/Objects/Objects_BigWheel";

	/// <summary>
	/// Kart offsets from the wheel, captured in Awake.
	/// </summary>
	private Vector3[] kartStartPositions;

	private StaticObject staticObject;

	private HawkNetworkObject networkObject;

	private HawkTransformSync hawkTransformSync;

	private Vector2Int chunkPosition;

	private Vector3 currentWheelRotation;

	private bool bRunning;

	private Rigidbody rigidbody;

	private float time;

	private FMOD.Studio.EventInstance ferrisWheelEvent;

	private void Awake()
	{
		staticObject = GetComponent<StaticObject>();
		staticObject.registerRPCs.AddCallback(RegisterRPCs);
		staticObject.networkStart.AddCallback(NetworkStart);
		hawkTransformSync = GetComponent<HawkTransformSync>();
		rigidbody = GetComponent<Rigidbody>();
		chunkPosition = WorldManager.WorldToChunkSpace(transform.position);
		kartStartPositions = new Vector3[kartsRigidbody.Length];
		for (int i = 0; i < kartsRigidbody.Length; i++)
		{
			// Offsets are stored as kart minus wheel, and applied below as wheel plus rotated
			// offset, so karts keep their place on the wheel.
			kartStartPositions[i] = kartsRigidbody[i].transform.position - wheelRigidbody.transform.position;
		}
	}

	private void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
		if (networkObject.IsServer())
		{
			// The server starts stopped and broadcasts that state.
			SetRunning(bRunning: false);
		}
		// On the server this advances the wheel one step and lines up the karts even while
		// stopped; on clients it does nothing.
		MoveFerrisWheelPhysics();
	}

	private void RegisterRPCs(HawkNetworkObject networkObject)
	{
		RPC_CLIENT_STATE_RUNNING = networkObject.RegisterRPC(ClientStateRunning);
	}

	private void Start()
	{
		if (wheelRigidbody)
		{
			// Only x is advanced later; y and z keep their starting values.
			currentWheelRotation = wheelRigidbody.rotation.eulerAngles;
		}
	}

	private void FixedUpdate()
	{
		if (bRunning)
		{
			MoveFerrisWheelPhysics();
		}
	}

	private void MoveFerrisWheelPhysics()
	{
		if (staticObject.networkObject == null)
		{
			return;
		}
		if (staticObject.networkObject.IsServer())
		{
			// Started at t=100, the wheel stops at the first step at or after t=160, though that
			// step still moves it.
			if (Time.time - time >= RunningTime)
			{
				SetRunning(bRunning: false);
			}
			if (wheelRigidbody)
			{
				currentWheelRotation.x += RotationSpeed * Time.fixedDeltaTime;
				wheelRigidbody.MoveRotation(Quaternion.Euler(currentWheelRotation));
			}
			if (kartsRigidbody != null && kartsRigidbody.Length != 0 && wheelRigidbody)
			{
				// Offsets are rotated by the wheel's rotation relative to this object's rotation.
				Quaternion wheelRotation = wheelRigidbody.rotation * Quaternion.Inverse(transform.rotation);
				for (int i = 0; i < kartsRigidbody.Length; i++)
				{
					// Karts are moved but never rotated, so they keep their orientation as the
					// wheel turns.
					kartsRigidbody[i].MovePosition(wheelRigidbody.position + wheelRotation * kartStartPositions[i]);
				}
			}
		}
	}

	private void LateUpdate()
	{
		if (staticObject.networkObject == null)
		{
			return;
		}
		// Clients set kart transforms directly every frame from the synced wheel transform,
		// without physics.
		if (!staticObject.networkObject.IsServer() && kartsRigidbody != null && kartsRigidbody.Length != 0 && wheelRigidbody)
		{
			Quaternion wheelRotation = wheelRigidbody.transform.rotation * Quaternion.Inverse(transform.rotation);
			for (int i = 0; i < kartsRigidbody.Length; i++)
			{
				kartsRigidbody[i].transform.position = wheelRigidbody.transform.position + wheelRotation * kartStartPositions[i];
			}
		}
	}

	public void ToggleEnabled()
	{
		SetRunning(!bRunning);
	}

	private void SetRunning(bool bRunning)
	{
		// Reset on every call, stopping included, so each start gets a full RunningTime.
		time = Time.time;
		this.bRunning = bRunning;
		if (networkObject != null && networkObject.IsServer())
		{
			// Clearing the buffer keeps only the newest running state for late joiners.
			networkObject.SendRPC(RPC_CLIENT_STATE_RUNNING, bClearBuffered: true, RPCRecievers.OthersBuffered, bRunning);
		}
		if (wheelRigidbody)
		{
			if (bRunning)
			{
				// Only one sound instance exists at a time.
				if (!ferrisWheelEvent.isValid())
				{
					ferrisWheelEvent = RuntimeManager.CreateInstance(ferrisWheelSound);
					RuntimeManager.AttachInstanceToGameObject(ferrisWheelEvent, wheelRigidbody.transform, wheelRigidbody);
					ferrisWheelEvent.start();
				}
			}
			else if (ferrisWheelEvent.isValid())
			{
				ferrisWheelEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				ferrisWheelEvent.release();
				// After clearHandle, isValid() is false, so the next start creates a new instance.
				ferrisWheelEvent.clearHandle();
			}
		}
	}

	private void OnDestroy()
	{
		// Releases the sound on destroy; on the server this also broadcasts a stopped state.
		SetRunning(bRunning: false);
	}

	private void ClientStateRunning(HawkNetReader reader, HawkRPCInfo info)
	{
		// On clients networkObject is not the server, so this applies the state without sending it
		// again.
		SetRunning(reader.ReadBoolean());
	}
}
