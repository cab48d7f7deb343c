/*
 * Hides, shows and destroys networked objects, with an optional particle effect, and keeps clients
 * in step through one RPC. The static helpers look for an enabled VanishComponent on the object or
 * its children, inactive ones included. Without one, they fall back to plain SetActive or to
 * network destruction. Server methods act only on the server: they send ClientVanish a timestep, a
 * vanish flag and an animate flag, then make the same change locally. Clients apply an RPC only if
 * its timestep is newer than the last one they applied.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class VanishComponent : HawkNetworkSubBehaviour
{
	private byte RPC_CLIENT_VANISH;

	[SerializeField]
	private BaseParticle vanishParticlePrefab;

	[SerializeField]
	private Transform overrideParticleTransform;

	/// <summary>
	/// Timestep of the last ClientVanish message applied on this client. It starts at 0.
	/// </summary>
	private ulong timestep;

	private Coroutine coroutine;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_VANISH = networkObject.RegisterRPC(ClientVanish);
    }

	/// <summary>
	/// With an enabled component, destruction is delayed by a coroutine and preceded by a networked
	/// vanish. Otherwise only the server schedules destruction after the given seconds, and other
	/// peers do nothing.
	/// </summary>
	public static void VanishAndDestroy(GameObject gameObject, float seconds)
	{
		VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);
		if (vanishComponent && vanishComponent.enabled)
		{
			vanishComponent.VanishAndDestroyDelay(gameObject, seconds);
			return;
		}
		HawkNetworkBehaviour networkBehaviour = gameObject.GetComponent<HawkNetworkBehaviour>();
		if (networkBehaviour)
		{
			if (networkBehaviour.networkObject != null && networkBehaviour.networkObject.IsServer())
			{
				networkBehaviour.networkObject.Destroy(seconds);
			}
		}
		else
		{
			Debug.LogError("No " + typeof(HawkNetworkBehaviour)?.ToString() + " on gameobject " + gameObject.name + " please add one!", gameObject);
		}
	}

	/// <summary>
	/// Same routing but with no delay. The fallback path deactivates the object on the server
	/// before destroying it.
	/// </summary>
	public static void VanishAndDestroy(GameObject gameObject)
	{
		VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);
		if (vanishComponent && vanishComponent.enabled)
		{
			vanishComponent.ServerVanishAndDestroy(gameObject);
			return;
		}
		HawkNetworkBehaviour networkBehaviour = gameObject.GetComponent<HawkNetworkBehaviour>();
		if (networkBehaviour)
		{
			if (networkBehaviour.networkObject != null && networkBehaviour.networkObject.IsServer())
			{
				networkBehaviour.gameObject.SetActive(false);
				networkBehaviour.networkObject.Destroy();
			}
		}
		else
		{
			Debug.LogError("No " + typeof(HawkNetworkBehaviour)?.ToString() + " on gameobject " + gameObject.name + " please add one!", gameObject);
		}
	}

	/// <summary>
	/// The local variants change only this peer and send no RPC, so other peers keep their current
	/// state.
	/// </summary>
	public static void VanishLocal(GameObject gameObject)
	{
		VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);
		if (vanishComponent && vanishComponent.enabled)
		{
			vanishComponent.Vanish_Internal(gameObject);
		}
		else
		{
			gameObject.SetActive(false);
		}
	}

	public static void ReappearLocal(GameObject gameObject)
	{
		VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);
		if (vanishComponent && vanishComponent.enabled)
		{
			vanishComponent.Reappear_Internal(gameObject);
		}
		else
		{
			gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Unlike the destroy helpers, these require a VanishComponent, whether enabled or not. Without
	/// one they only log an error.
	/// </summary>
	public static void Vanish(GameObject gameObject)
	{
		VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);
		if (vanishComponent)
		{
			vanishComponent.ServerVanish(gameObject);
		}
		else
		{
			Debug.LogError("There is no " + typeof(VanishComponent)?.ToString() + " on " + gameObject.name + " please add one", gameObject);
		}
	}

	public static void Reappear(GameObject gameObject)
	{
		VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);
		if (vanishComponent)
		{
			vanishComponent.ServerReappear(gameObject);
		}
		else
		{
			Debug.LogError("There is no " + typeof(VanishComponent)?.ToString() + " on " + gameObject.name + " please add one", gameObject);
		}
	}

	public static void SetVisible(GameObject gameObject, bool bVisible)
	{
		VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);
		if (vanishComponent)
		{
			vanishComponent.ServerSetVisible(gameObject, bVisible);
		}
		else
		{
			Debug.LogError("There is no " + typeof(VanishComponent)?.ToString() + " on " + gameObject.name + " please add one", gameObject);
		}
	}

	public static void SetVisibleLocal(GameObject gameObject, bool bVisible)
	{
		VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);
		if (vanishComponent)
		{
			vanishComponent.SetVisible_Internal(gameObject, bVisible);
			return;
		}
		HawkNetworkBehaviour networkBehaviour = gameObject.GetComponent<HawkNetworkBehaviour>();
		if (networkBehaviour)
		{
			networkBehaviour.gameObject.SetActive(bVisible);
		}
		else
		{
			Debug.LogError("No " + typeof(HawkNetworkBehaviour)?.ToString() + " on gameobject " + gameObject.name + " please add one!", gameObject);
		}
	}

	private void VanishAndDestroyDelay(GameObject gameObject, float seconds)
	{
		// Only the first call starts the delay. coroutine is never cleared, so later calls on this
		// component schedule nothing.
		if (coroutine == null)
		{
			coroutine = StartCoroutine(delay());
		}
		IEnumerator delay()
		{
			yield return new WaitForSeconds(seconds);
			ServerVanishAndDestroy(gameObject);
		}		
	}

	private void ServerVanishAndDestroy(GameObject gameObject)
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}
		// Vanish broadcasts and hides the object before destruction is scheduled 2 seconds later.
		// Clearing networkObject makes every later server call on this component return early.
		Vanish(gameObject);
		networkObject.Destroy(2f);
		networkObject = null;
	}

	private void ServerSetVisible(GameObject gameObject, bool bVisible)
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}
		// The payload is the timestep, vanish set to !bVisible, and animate set to false, so
		// clients toggle the object without a particle. It is sent buffered to other peers with
		// bClearBuffered set.
		networkObject.SendRPC(RPC_CLIENT_VANISH, bClearBuffered: true, RPCRecievers.OthersBuffered, HawkNetworkManager.DefaultInstance.GetTimestep(), !bVisible, false);
		SetVisible_Internal(gameObject, bVisible);
	}

	private void SetVisible_Internal(GameObject gameObject, bool bVisible)
	{
		gameObject.SetActive(bVisible);
	}

	private void ServerVanish(GameObject gameObject)
	{
		// Objects that are already hidden are skipped, so repeated calls send no extra RPCs.
		if (networkObject == null || !networkObject.IsServer() || !gameObject.activeInHierarchy)
		{
			return;
		}
		networkObject.SendRPC(RPC_CLIENT_VANISH, bClearBuffered: true, RPCRecievers.OthersBuffered, HawkNetworkManager.DefaultInstance.GetTimestep(), true, true);
		Vanish_Internal(gameObject);
	}

	private void ServerReappear(GameObject gameObject)
	{
		if (networkObject == null || !networkObject.IsServer() || gameObject.activeInHierarchy)
		{
			return;
		}
		// The reappear message is sent unbuffered, and then the buffered vanish is cleared, so
		// clients joining later receive no vanish for this object.
		networkObject.SendRPC(RPC_CLIENT_VANISH, RPCRecievers.Others, HawkNetworkManager.DefaultInstance.GetTimestep(), false, true);
		networkObject.ClearBuffered(RPC_CLIENT_VANISH);
		Reappear_Internal(gameObject);
	}

	private void Reappear_Internal(GameObject gameObject)
	{
		if (!gameObject.activeSelf)
		{
			gameObject.SetActive(true);
			PlayVanishParticle();
		}
	}

	private void Vanish_Internal(GameObject gameObject)
	{
		if (gameObject.activeSelf)
		{
			// The particle plays before deactivation because PlayVanishParticle requires this
			// component's object to be active in the hierarchy. In the other order the particle
			// would be skipped whenever the component sits on the object being hidden.
			// Reappear_Internal activates first for the same reason.
			PlayVanishParticle();
			gameObject.SetActive(false);
		}
	}

	private void PlayVanishParticle()
	{
		if (!overrideParticleTransform)
		{
			// A missing override falls back to this component's transform, and that choice is kept
			// for later calls.
			overrideParticleTransform = transform;
		}
		if (vanishParticlePrefab && base.gameObject.activeInHierarchy && UnitySingleton<ParticleManager>.InstanceExists && !UnitySingleton<UILoadingCanvas>.Instance.IsShowingLoading())
		{
			UnitySingleton<ParticleManager>.Instance.PopPlayPush(vanishParticlePrefab, overrideParticleTransform.position, overrideParticleTransform.rotation);
		}
	}

	private void ClientVanish(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server applies changes directly when it sends them, so only clients act on this RPC.
		if (!networkObject.IsServer())
		{
			ulong newTimestep = reader.ReadUInt64();
			// Example: after timestep 12 has been applied, a late message carrying 10 is dropped
			// and its two booleans are left unread.
			if (timestep < newTimestep)
			{
				timestep = newTimestep;
				bool bVanish = reader.ReadBoolean();
				// The second boolean chooses the path. True goes through the particle-playing
				// methods; false, as sent by ServerSetVisible, toggles the object silently.
				if (reader.ReadBoolean())
				{
					if (bVanish)
					{
						Vanish_Internal(base.gameObject);
					}
					else
					{
						Reappear_Internal(base.gameObject);
					}
				}
				else
				{
					SetVisible_Internal(base.gameObject, !bVanish);
				}
			}
		}
	}
}
