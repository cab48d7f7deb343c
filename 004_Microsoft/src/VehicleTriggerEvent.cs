/*
 * Tracks which PlayerVehicles are inside this trigger and raises first-entered, entered, exited
 * and last-exited events. vehicles counts the overlapping colliders of each vehicle, so a vehicle
 * counts as entered on its first collider and as exited when its count drops to zero. With
 * bOnlyWithDrivers set, the events come from CheckDrivers instead, which compares
 * vehiclesWithDrivers with vehicles and current drivers whenever a vehicle arrives, leaves or
 * changes driver. Vehicle destruction and physics culling also remove vehicles. enteredVehicles
 * holds the vehicles whose entered event has fired.
 */
using HawkNetworking;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[RequireComponent(typeof(Collider)), DisallowMultipleComponent]
public class VehicleTriggerEvent : MonoBehaviour, IPhysicsCullingCallback
{
    public System.Action<PlayerVehicle> onFirstVehicleEntered;
    public System.Action<PlayerVehicle> onLastVehicleExited;
    public System.Action<PlayerVehicle> onVehicleEntered;
    public System.Action<PlayerVehicle> onVehicleExited;

    /// <summary>
    /// Number of this vehicle's colliders currently overlapping the trigger, always at least 1
    /// while the key exists.
    /// </summary>
    private Dictionary<PlayerVehicle, int> vehicles = new Dictionary<PlayerVehicle, int>();

    [SerializeField]
    private bool bOnlyWithDrivers;
    /// <summary>
    /// Colliders on the Wheel and Tunnel layers are skipped on enter and exit.
    /// </summary>
    private LayerMask avoidMask;

    /// <summary>
    /// Used only in driver mode: vehicles in the trigger that had a driver at the last
    /// CheckDrivers.
    /// </summary>
    private List<PlayerVehicle> vehiclesWithDrivers = new List<PlayerVehicle>();
	protected List<PlayerVehicle> enteredVehicles = new List<PlayerVehicle>();

	private void Awake()
	{
        avoidMask = LayerMask.GetMask("Wheel", "Tunnel");
	}

	protected virtual void OnFirstVehicleEntered(PlayerVehicle playerVehicle)
    {
        onFirstVehicleEntered?.Invoke(playerVehicle);
    }

    /// <summary>
    /// Despite its name, fires onLastVehicleExited, once the last vehicle has gone.
    /// </summary>
    protected virtual void OnLastVehicleEntered(PlayerVehicle playerVehicle)
    {
        onLastVehicleExited?.Invoke(playerVehicle);
    }

    protected virtual void OnVehicleEntered(PlayerVehicle playerVehicle)
    {
        enteredVehicles.Add(playerVehicle);
        onVehicleEntered?.Invoke(playerVehicle);
    }

    protected virtual void OnVehicleExited(PlayerVehicle playerVehicle)
    {
        enteredVehicles.RemoveSwapBack(playerVehicle);
        onVehicleExited?.Invoke(playerVehicle);
    }

    private void OnVehicleEnteredTrigger(PlayerVehicle playerVehicle)
    {
        // Subscribing to destroy lets a destroyed vehicle be removed, because a destroyed collider
        // gets no OnTriggerExit here.
        playerVehicle.onDestroy.AddCallback(OnVehicleDestroyed);

        if (bOnlyWithDrivers)
        {
            playerVehicle.onPlayerDriverChanged += OnVehicleDriverChanged;
            CheckDrivers();
        }
        else
        {
            // The caller has already added the vehicle, so a count of 1 means it is the first one.
            if (vehicles.Count == 1)
            {
                OnFirstVehicleEntered(playerVehicle);
            }

            OnVehicleEntered(playerVehicle);
        }
    }

    private void OnVehicleDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        PlayerVehicle playerVehicle = networkBehaviour as PlayerVehicle;
        // Remove returns false for a vehicle that is no longer tracked, so an exit that already
        // happened does not fire again.
        if (vehicles.Remove(playerVehicle))
        {
            OnVehicleExitedTrigger(playerVehicle);
        }
    }

    private void OnVehicleExitedTrigger(PlayerVehicle playerVehicle)
    {
        playerVehicle.onDestroy.RemoveCallback(OnVehicleDestroyed);

        if (bOnlyWithDrivers)
        {
            playerVehicle.onPlayerDriverChanged -= OnVehicleDriverChanged;
            CheckDrivers();
        }
        else
        {
            // The caller has already removed the vehicle, so 0 means it was the last one; the
            // last-exited event fires before the exited event.
            if (vehicles.Count == 0)
            {
                OnLastVehicleEntered(playerVehicle);
            }

            OnVehicleExited(playerVehicle);
        }
    }

    private void OnVehicleDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        CheckDrivers();
    }

    private void CheckDrivers()
    {
        // First pass drops vehicles that lost their driver or left the trigger; i-- keeps the loop
        // on the element that shifted into the freed slot.
        for (int i = 0; i < vehiclesWithDrivers.Count; i++)
        {
            PlayerVehicle playerVehicle = vehiclesWithDrivers[i];
            if (playerVehicle)
            {
                if (playerVehicle.GetDriverPlayerController() == null || !vehicles.ContainsKey(playerVehicle))
                {
                    vehiclesWithDrivers.Remove(playerVehicle);
                    i--;
                    if (vehiclesWithDrivers.Count == 0)
                    {
                        OnLastVehicleEntered(playerVehicle);
                    }
                    OnVehicleExited(playerVehicle);
                }
            }
        }

        // Second pass adds vehicles that now have a driver and are not yet listed, firing
        // first-entered when the list grows to one.
        foreach (var itr in vehicles)
        {
            PlayerVehicle playerVehicle = itr.Key;
            if (playerVehicle && playerVehicle.GetDriverPlayerController() != null && !vehiclesWithDrivers.Contains(playerVehicle))
            {
                vehiclesWithDrivers.Add(playerVehicle);
                if (vehiclesWithDrivers.Count == 1)
                {
                    OnFirstVehicleEntered(playerVehicle);
                }
                OnVehicleEntered(playerVehicle);
            }
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (((1 << other.gameObject.layer) & avoidMask) != 0)
        {
            return;
        }

        PlayerVehicle playerVehicle = other.GetComponentInParent<PlayerVehicle>();
        if (playerVehicle)
        {
            // Colliders on kinematic rigidbodies are ignored.
            if (other.attachedRigidbody.isKinematic)
            {
                return;
            }

            // A trigger that sits under the vehicle's own hierarchy never counts that vehicle.
            if (transform.IsChildOf(playerVehicle.transform))
            {
                return;
            }

            if (!vehicles.ContainsKey(playerVehicle))
            {
                vehicles.Add(playerVehicle, 1);

                OnVehicleEnteredTrigger(playerVehicle);
            }
            else
            {
                // A further collider of a vehicle already inside only raises its count: a vehicle
                // with two colliders reaches 2 and exits only when both have left.
                vehicles[playerVehicle]++;
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (((1 << other.gameObject.layer) & avoidMask) != 0)
        {
            return;
        }

        PlayerVehicle playerVehicle = other.GetComponentInParent<PlayerVehicle>();
        if (playerVehicle)
        {
            if (other.attachedRigidbody.isKinematic)
            {
                return;
            }

            if (transform.IsChildOf(playerVehicle.transform))
            {
                return;
            }

            if (vehicles.ContainsKey(playerVehicle))
            {
                // Decrements in place; events fire only when the count reaches zero.
                int newVal = --vehicles[playerVehicle];
                if (newVal <= 0)
                {
                    vehicles.Remove(playerVehicle);

                    OnVehicleExitedTrigger(playerVehicle);
                }
            }
        }
    }

    public List<PlayerVehicle> GetVehicles()
    {
        return enteredVehicles;
    }

	public void OnPhysicsCollidersEnabled() { }
	public void OnPhysicsCollidersDisabled()
	{
		// Iterates a copy of the keys, because removing from the dictionary while enumerating it
		// throws.
		foreach (PlayerVehicle pv in vehicles.Keys.ToArray())
		{
            vehicles.Remove(pv);
            OnVehicleExitedTrigger(pv);
		}

		vehicles.Clear();
	}

	public bool ContainsVehicles()
	{
		return vehicles.Count > 0;
	}

	public GameObject GetGameObject()
	{
		return gameObject;
	}
}
