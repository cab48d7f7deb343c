/*
 * Cycles a mesh filter through the meshes in frames at a fixed interval while the TV is on, and
 * swaps to a separate off renderer while it is off. Any on or off change runs through
 * SetTVOn_Internal, which switches the renderers, starts or releases a looping sound, and starts
 * or stops the frame coroutine together. The server changes state through SetTVOn, which stores
 * the flag and sends a buffered RPC so other peers apply it in ClientSetOn. OnEnable and OnDisable
 * apply state without the one-shot on/off sounds, and OnDisable leaves bOn untouched so
 * re-enabling restores it.
 */
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class FakeTVFrames : HawkNetworkSubBehaviour
{
	/// <summary>
	/// Assigned in RegisterRPCs and used as the RPC id by SetTVOn.
	/// </summary>
	private byte RPC_CLIENT_SET_ON;

	[SerializeField]
	private MeshFilter meshFilter;

	[SerializeField]
	private Mesh[] frames;

	[SerializeField]
	private float frameInterval = 1f;

	[SerializeField]
	private bool bOn = true;

	[SerializeField]
	private MeshFilter offMeshFilter;

	[SerializeField]
	[EventRef]
	private string onSound;

	[SerializeField]
	[EventRef]
	private string offSound;

	[SerializeField]
	[EventRef]
	private string sound;

	[SerializeField]
	private SoundRoom soundRoom;

	[SerializeField]
	private bool bOcclusion;

	[SerializeField]
	private bool bAttachSoundToGameObject = true;

	/// <summary>
	/// Index of the next mesh to show; it is reset to 0 once it reaches frames.Length.
	/// </summary>
	private int frameIndex;

	/// <summary>
	/// Time.time of the last frame swap, compared against frameInterval.
	/// </summary>
	private float time;

	/// <summary>
	/// Valid only while the looping sound plays; the handle is cleared after release so isValid()
	/// can guard against creating or releasing it twice.
	/// </summary>
	private FMOD.Studio.EventInstance soundInstance;

	/// <summary>
	/// Null whenever no frame loop runs, which keeps a second coroutine from being started.
	/// </summary>
	private Coroutine updateCoroutine;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		SetTVOn_Internal(bOn, bPlayOnOffSounds: false);
	}

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
	}

	protected override void OnValidate()
	{
		base.OnValidate();
		// In edit mode only the renderers are switched, so toggling bOn in the inspector previews
		// the look without sounds or coroutines.
		if (!Application.isPlaying)
		{
			SetTVOnRenderers_Internal(bOn);
		}
	}

	private void OnEnable()
	{
		SetTVOn_Internal(bOn, bPlayOnOffSounds: false);
	}

	private void OnDisable()
	{
		SetTVOn_Internal(bOn: false, bPlayOnOffSounds: false);
	}

	private void OnDestroy()
	{
		if (soundInstance.isValid())
		{
			soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
		}
	}

	private IEnumerator UpdateEnumerator()
	{
		while (true)
		{
			yield return null;
			// With frameInterval 1 and the last swap at 10.0, a frame at 10.98 does nothing; a
			// frame at 11.01 swaps and sets time to 11.01, so late frames push later swaps back
			// rather than catching up.
			if (Time.time - time >= frameInterval)
			{
				time = Time.time;
				// The wrap test runs before indexing: with 3 meshes the shown index goes 0, 1, 2,
				// then 0 again.
				if (frameIndex >= frames.Length)
				{
					frameIndex = 0;
				}
				meshFilter.sharedMesh = frames[frameIndex++];
			}
		}
	}

	public void Toggle()
	{
		SetTVOn(!bOn);
	}

	public void SetTVOn(bool bOn)
	{
		// Acts only on the server and only on an actual change; calls on clients are ignored.
		if (this.bOn != bOn && networkObject != null && networkObject.IsServer())
		{
			this.bOn = bOn;
			// Clearing the buffer first keeps only the newest on/off value for late joiners.
			networkObject.SendRPC(RPC_CLIENT_SET_ON, bClearBuffered: true, RPCRecievers.AllBuffered, bOn);
			SetTVOn_Internal(bOn);
		}
	}

	private void SetTVOnRenderers_Internal(bool bOn)
	{
		if (bOn)
		{
			if (offMeshFilter)
			{
				offMeshFilter.GetComponent<Renderer>().enabled = false;
			}
			if (meshFilter)
			{
				meshFilter.GetComponent<Renderer>().enabled = true;
			}
		}
		else
		{
			if (offMeshFilter)
			{
				offMeshFilter.GetComponent<Renderer>().enabled = true;
			}
			if (meshFilter)
			{
				meshFilter.GetComponent<Renderer>().enabled = false;
			}
		}
	}

	private void SetTVOn_Internal(bool bOn, bool bPlayOnOffSounds = true)
	{
		// Turning on while inactive is skipped entirely, renderers included; OnEnable applies bOn
		// later. Turning off is never skipped.
		if (bOn && !gameObject.activeInHierarchy)
		{
			return;
		}
		SetTVOnRenderers_Internal(bOn);
		if (bOn)
		{
			if (bPlayOnOffSounds && !string.IsNullOrEmpty(onSound))
			{
				RuntimeManager.PlayOneShot(onSound, transform.position);
			}
			// Only one looping instance is created, so repeated on calls do not stack sounds.
			if (!string.IsNullOrEmpty(sound) && !soundInstance.isValid())
			{
				soundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, bOcclusion, sound, 1f);
				// Attached, the sound follows this transform; otherwise it stays at the position
				// it had when started.
				if (bAttachSoundToGameObject)
				{
					RuntimeManager.AttachInstanceToGameObject(soundInstance, transform, GetComponent<Rigidbody>());
				}
				else
				{
					soundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
				}
				soundInstance.start();
			}
			if (updateCoroutine == null)
			{
				updateCoroutine = StartCoroutine(UpdateEnumerator());
			}
		}
		else
		{
			if (bPlayOnOffSounds && !string.IsNullOrEmpty(offSound))
			{
				RuntimeManager.PlayOneShot(offSound, transform.position);
			}
			if (soundInstance.isValid())
			{
				soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
				// After clearHandle, isValid() is false, so the next turn-on creates a fresh
				// instance.
				soundInstance.clearHandle();
			}
			if (updateCoroutine != null)
			{
				StopCoroutine(updateCoroutine);
				updateCoroutine = null;
			}
		}
	}

	private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
	{
		// Clients apply the value with the on/off one-shot sounds played.
		bool bOn = reader.ReadBoolean();
		SetTVOn_Internal(bOn);
	}
}
