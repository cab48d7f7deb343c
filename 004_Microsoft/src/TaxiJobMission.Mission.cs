/*
 * Each player's state lives in playerVehicles, keyed by controller, and their boarded NPCs live in
 * passengers, keyed by that player's record. The pickup and dropoff triggers hooked at
 * NetworkStart drive the loop: pickup, then dropoff, then a new pickup, until ServerJobFinished
 * drops the player's entries. The trigger handlers return unless running on the server.
 * jobInformation is a single record for the whole mission; it is passed to
 * ServerSendJobInformation after each delivery and also used for the objective text and the
 * reward.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Taxi job: each player on the job gets a pickup, switched on with its passengers waiting;
/// driving a vehicle into it takes the passengers on board and switches it off, and the passengers
/// get off at a dropoff. Every passenger dropped off earns moneyPerPassenger, paid out when the job
/// finishes; at its end the passengers still waiting leave and the pickup is switched off.
/// </summary>
public class TaxiJobMission : JobMission
{
    [SerializeField]
    private int moneyPerPassenger = 10;

    [SerializeField]
    private LocalizedString objectiveString;

    /// <summary>
    /// One record for the whole mission, not one per player, so every player's deliveries add to
    /// the same count and earnings.
    /// </summary>
    private readonly TaxiJobInformation jobInformation = new TaxiJobInformation();
    private readonly Dictionary<PlayerController, TaxiJobPlayerVehicle> playerVehicles = new Dictionary<PlayerController, TaxiJobPlayerVehicle>();
    private readonly Dictionary<TaxiJobPlayerVehicle, List<PlayerNPCController>> passengers = new Dictionary<TaxiJobPlayerVehicle, List<PlayerNPCController>>();

    /// <summary>
    /// Empty arrays until NetworkStart fills them, so OnDestroy can loop over them even if
    /// NetworkStart never ran.
    /// </summary>
    private TaxiJobPickup[] pickups = new TaxiJobPickup[0];
    private TaxiJobDropoff[] dropoffs = new TaxiJobDropoff[0];

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Pickups wait switched off until a player is sent to one.
        pickups = FindObjectsOfType<TaxiJobPickup>(true);
        // Dropoffs are found only while active, unlike the pickups, which are searched with
        // inactive objects included.
        dropoffs = FindObjectsOfType<TaxiJobDropoff>();
        for (int i = 0; i < pickups.Length; i++)
        {
            pickups[i].onVehicleEntered += OnPickupVehicleEntered;
        }
        for (int i = 0; i < dropoffs.Length; i++)
        {
            dropoffs[i].onVehicleEntered += OnDropoffVehicleEntered;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        for (int i = 0; i < pickups.Length; i++)
        {
            // A destroyed pickup or dropoff tests false and is skipped.
            if (pickups[i])
            {
                pickups[i].onVehicleEntered -= OnPickupVehicleEntered;
            }
        }
        for (int i = 0; i < dropoffs.Length; i++)
        {
            if (dropoffs[i])
            {
                dropoffs[i].onVehicleEntered -= OnDropoffVehicleEntered;
            }
        }
    }

    public override void ServerJobStarted(PlayerController playerController)
    {
        base.ServerJobStarted(playerController);

        // A player already on the job keeps their current record, so a repeated start does not
        // hand out a second pickup.
        if (playerController && !playerVehicles.ContainsKey(playerController))
        {
            TaxiJobPlayerVehicle playerVehicle = new TaxiJobPlayerVehicle();
            playerVehicle.playerController = playerController;
            playerVehicles.Add(playerController, playerVehicle);
            ServerAssignPickup(playerVehicle);
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        if (playerController && playerVehicles.TryGetValue(playerController, out TaxiJobPlayerVehicle playerVehicle))
        {
            // The pickup is read before the record is removed. ServerSwitchOffPickup keeps a
            // pickup on while any entry in playerVehicles still has it, so removing this player
            // first lets it switch off when nobody else is headed there.
            TaxiJobPickup pickup = playerVehicle.activePickup;
            if (playerVehicle.activeDropoff)
            {
                playerVehicle.activeDropoff.SetObjectiveZoneVisible(playerController, false);
            }
            passengers.Remove(playerVehicle);
            playerVehicles.Remove(playerController);
            if (pickup)
            {
                pickup.SetObjectiveZoneVisible(playerController, false);
                ServerSwitchOffPickup(pickup);
            }
        }

        if (playerController && jobInformation.earnt > 0)
        {
            // earnt is the mission-wide total in jobInformation, and that total is what this
            // player is paid.
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, jobInformation.earnt);
        }
    }

    private void ServerAssignPickup(TaxiJobPlayerVehicle playerVehicle)
    {
        if (pickups.Length == 0)
        {
            return;
        }

        // The pickup is chosen at random and may be one another player already has; it is
        // activated and its NPCs refreshed either way.
        TaxiJobPickup pickup = pickups[Random.Range(0, pickups.Length)];
        playerVehicle.activePickup = pickup;
        // A cleared dropoff marks the record as heading to a pickup, so OnDropoffVehicleEntered
        // ignores this player until a new dropoff is set.
        playerVehicle.activeDropoff = null;
        pickup.SetGameObjectActive(true);
        pickup.ServerRefreshNPCs();
        pickup.SetObjectiveZoneVisible(playerVehicle.playerController, true);
    }

    private void ServerAssignDropoff(TaxiJobPlayerVehicle playerVehicle)
    {
        if (dropoffs.Length == 0)
        {
            return;
        }

        TaxiJobDropoff dropoff = dropoffs[Random.Range(0, dropoffs.Length)];
        // Never the same dropoff twice in a row when there is another.
        if (dropoff == playerVehicle.previousDropoff && dropoffs.Length > 1)
        {
            // Example: with four dropoffs, a repeat of index 3 moves to (3 + 1) % 4 = 0.
            dropoff = dropoffs[(System.Array.IndexOf(dropoffs, dropoff) + 1) % dropoffs.Length];
        }
        playerVehicle.activeDropoff = dropoff;
        dropoff.SetObjectiveZoneVisible(playerVehicle.playerController, true);
    }

    /// <summary>
    /// Sends the people still waiting away and switches the pickup off, unless another player on
    /// the job is on the way to it.
    /// </summary>
    private void ServerSwitchOffPickup(TaxiJobPickup pickup)
    {
        // Callers first remove their record or clear its activePickup, so only other players can
        // keep the pickup on here.
        foreach (TaxiJobPlayerVehicle other in playerVehicles.Values)
        {
            if (other.activePickup == pickup)
            {
                return;
            }
        }
        pickup.ServerVanishNPCS();
        pickup.SetGameObjectActive(false);
    }

    private TaxiJobPlayerVehicle GetDriversTaxi(PlayerVehicle vehicle)
    {
        PlayerController driver = vehicle ? vehicle.GetDriverPlayerController() : null;
        if (driver && playerVehicles.TryGetValue(driver, out TaxiJobPlayerVehicle playerVehicle))
        {
            return playerVehicle;
        }
        return null;
    }

    private void OnPickupVehicleEntered(TaxiJobPickup pickup, PlayerVehicle vehicle)
    {
        // With no network object, or on a client, the handler returns, so passengers and money
        // change only on the server.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        TaxiJobPlayerVehicle playerVehicle = GetDriversTaxi(vehicle);
        // Only the driver of a vehicle on this job, at their own active pickup, is handled; anyone
        // else driving through is ignored.
        if (playerVehicle == null || playerVehicle.activePickup != pickup)
        {
            return;
        }

        // The passengers are the pickup's people standing there; they board and leave the pickup.
        List<PlayerNPCController> boarded = new List<PlayerNPCController>();
        PlayerNPCController[] npcs = pickup.GetNPCs();
        for (int i = 0; i < npcs.Length; i++)
        {
            // Inactive NPCs are not counted as waiting, so only those shown board.
            if (npcs[i] && npcs[i].gameObject.activeSelf)
            {
                boarded.Add(npcs[i]);
            }
        }
        passengers[playerVehicle] = boarded;
        // The boarded list keeps its references to these NPCs for the dropoff after the pickup
        // sends them away.
        pickup.ServerVanishNPCS();

        pickup.SetObjectiveZoneVisible(playerVehicle.playerController, false);
        // activePickup is cleared before ServerSwitchOffPickup so that this player's own record
        // does not keep the pickup on.
        playerVehicle.activePickup = null;
        ServerSwitchOffPickup(pickup);
        ServerAssignDropoff(playerVehicle);
    }

    private void OnDropoffVehicleEntered(TaxiJobDropoff dropoff, PlayerVehicle vehicle)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        TaxiJobPlayerVehicle playerVehicle = GetDriversTaxi(vehicle);
        if (playerVehicle == null || playerVehicle.activeDropoff != dropoff)
        {
            return;
        }

        dropoff.SetObjectiveZoneVisible(playerVehicle.playerController, false);
        // Remembered so that ServerAssignDropoff avoids choosing it next time.
        playerVehicle.previousDropoff = dropoff;
        playerVehicle.activeDropoff = null;

        List<PlayerNPCController> delivered;
        // Without a boarded list nothing is counted or paid, but a new pickup is still assigned.
        if (passengers.TryGetValue(playerVehicle, out delivered))
        {
            passengers.Remove(playerVehicle);
            dropoff.ServerEnqueuDropoff(delivered);

            // deliveredCount counts trips and earnt counts passengers: one trip with 3 passengers
            // at the default 10 adds 1 and 30.
            jobInformation.deliveredCount++;
            jobInformation.earnt += delivered.Count * moneyPerPassenger;
            ServerSendJobInformation();
        }

        ServerAssignPickup(playerVehicle);
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (objective && objectiveString != null)
        {
            // The localized string is formatted with the delivered count and earnt as its
            // arguments.
            objective.SetJobObjective(objectiveString.GetLocalizedString(jobInformation.deliveredCount, jobInformation.earnt), playerController);
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }
}
