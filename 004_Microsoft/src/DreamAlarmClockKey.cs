/*
 * Lets the server use a key once: the key sets the given clock's time to addAlarmClockSeconds,
 * vanishes and raises serverOnUsed. A call off the server or on an inactive key does nothing.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class DreamAlarmClockKey : HawkNetworkSubBehaviour
{
	[SerializeField]
	private float addAlarmClockSeconds = 60f;

	public System.Action<DreamAlarmClockKey> serverOnUsed;

	public void ServerUse(DreamAlarmClock dreamAlarmClock)
	{
		if (networkObject != null && networkObject.IsServer() && gameObject.activeInHierarchy)
		{
			if (dreamAlarmClock)
            {
				dreamAlarmClock.ServerSetTime(addAlarmClockSeconds);
            }
			VanishComponent.VanishAndDestroy(gameObject);
			serverOnUsed?.Invoke(this);
		}
	}
}
