/*
 * Runs a taxi drop-off point. It reports vehicles entering its trigger, shows or hides its zone
 * and icons for one player, and plays queued drop-off scenes. Showing the zone for a local player
 * acts directly; for a remote player, the server sends an RPC to that player's owner, whose client
 * then takes the local path. The server queues batches of up to three passengers' clothing. A
 * single coroutine works through the batch queue, dressing randomly chosen NPC slots, making them
 * reappear for six seconds with a sound started on all clients, then vanishing them and pausing
 * one second before the next batch.
 */
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;
using FMODUnity;
using System.Collections;
using System;

/// <summary>
/// One queued drop-off batch; each element holds one passenger's clothing, and a passenger with no
/// CharacterCustomize leaves its element at default.
/// </summary>
internal class TaxiJobDropoffNPCData
{
    public PlayerClothesData[] npcClothes;
}

[DisallowMultipleComponent]
public class TaxiJobDropoff : HawkNetworkBehaviour
{
    [SerializeField]
    private ColliderTriggerEvent triggerEvent;
    [SerializeField]
    private PlayerVisibilityRenderer objectiveZoneVisibility;
    [SerializeField]
    private PlayerNPCController[] npcControllers;
    [SerializeField]
    private BaseParticle npcVanishParticlePrefab;
    [SerializeField]
    private Sprite minimapIconSprite;
    [SerializeField]
    private Sprite worldIconSprite;
    [SerializeField]
    private StudioEventEmitter eventEmitter;
    
    /// <summary>
    /// Matches the three slot indices hard-coded in DropOffUpdate, and OnValidate keeps
    /// npcControllers at this length.
    /// </summary>
    private const int MaxNPCs = 3;

    /// <summary>
    /// Holds the Time.time of the last reported entry, not an elapsed span.
    /// </summary>
    private float timeSinceLastTrigger;

    private PlayerVehicle playerVehicle;

    private Queue<TaxiJobDropoffNPCData> dropOffQueue = new Queue<TaxiJobDropoffNPCData>();
    private Coroutine dropOffUpdateCoroutine;

    private byte RPC_CLIENT_SET_OBJECTIVE_VISIBLE;
    private byte RPC_CLIENT_DROPOFF_EVENT;

    public Action<TaxiJobDropoff, PlayerVehicle> onVehicleEntered;

    protected override void Start()
    {
        base.Start();
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        // Trims or pads the inspector array to exactly MaxNPCs entries, so indices 0 to 2 in
        // DropOffUpdate stay in range.
        Array.Resize(ref npcControllers, MaxNPCs);
    }

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_OBJECTIVE_VISIBLE = networkObject.RegisterRPC(ClientSetObjectiveVisible);
        RPC_CLIENT_DROPOFF_EVENT = networkObject.RegisterRPC(ClientDropOffEvent);
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        for (int i = 0; i < npcControllers.Length; ++i)
        {
            if (npcControllers[i])
            {
                // All NPC slots start hidden; they appear only during a drop-off scene.
                VanishComponent.SetVisibleLocal(npcControllers[i].gameObject, false);
            }
        }

        if (triggerEvent != null) triggerEvent.onTriggerEnter.AddListener(OnTriggerEnterEvent);
    }

    void OnTriggerEnterEvent(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        PlayerVehicle vehicle = collider.GetComponentElseParent<PlayerVehicle>();
        if (vehicle)
        {
            // Debounces repeated trigger events from one vehicle's colliders. If the same vehicle
            // enters at 10.00 s and again at 10.05 s, the second entry is ignored; at 10.12 s it
            // is reported. A different vehicle is always reported.
            if (vehicle != playerVehicle || Time.time - timeSinceLastTrigger >= 0.1f)
            {
                timeSinceLastTrigger = Time.time;
                playerVehicle = vehicle;
                onVehicleEntered?.Invoke(this, vehicle);
            }
        }
    }

    public void SetObjectiveZoneVisible(PlayerController playerController, bool bVisible)
    {
        if (playerController.IsLocal())
        {
            if (objectiveZoneVisibility)
            {
                if (bVisible)
                {
                    objectiveZoneVisibility.Show(playerController);
                }
                else
                {
                    objectiveZoneVisibility.Hide(playerController);
                }
            }

            if(worldIconSprite)
            {
                // The world icon is created on first use and given its sprite only then; later
                // calls reuse it and just toggle it for this player.
                WorldIcon worldIcon = gameObject.GetComponent<WorldIcon>();
                if(!worldIcon)
                {
                    worldIcon = gameObject.AddComponent<WorldIcon>();
                    worldIcon.SetSprite(worldIconSprite);
                }

                if(worldIcon)
                {
                    if(bVisible)
                    {
                        worldIcon.Show(playerController);
                    }
                    else
                    {
                        worldIcon.Hide(playerController);
                    }
                }
            }
             
            if(minimapIconSprite)
            {
                MinimapIcon minimapIcon = gameObject.GetComponent<MinimapIcon>();
                if(!minimapIcon)
                {
                    // A new minimap icon is hidden from all players first, so the Show call below
                    // reveals it only to this player.
                    minimapIcon = gameObject.AddComponent<MinimapIcon>();
                    minimapIcon.SetIcon(minimapIconSprite, MinimapCategory.ActiveJob);
                    minimapIcon.SetClampToMinimap(true);
                    minimapIcon.HideAll();
                }

                if(minimapIcon)
                {
                    if(bVisible)
                    {
                        minimapIcon.Show(playerController);
                    }
                    else
                    {
                        minimapIcon.Hide(playerController);
                    }
                }
            }
        }
        else if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_OBJECTIVE_VISIBLE, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), bVisible);
        }
    }

    public void ServerEnqueuDropoff(List<PlayerNPCController> controllers)
    {
        TaxiJobDropoffNPCData dropoffData = new TaxiJobDropoffNPCData();
        // The array is sized from the list before the count check, and an oversized list is
        // rejected without queuing anything.
        dropoffData.npcClothes = new PlayerClothesData[controllers.Count];

        if(controllers.Count > MaxNPCs)
        {
            Debug.LogError("Max allowed npcs is " + MaxNPCs + " and you have " + controllers.Count);
            return;
        }

        for (int i = 0; i < controllers.Count; ++i)
        {
            if (controllers[i])
            {
                CharacterCustomize characterCustomize = controllers[i].GetCharacterCustomize();
                if (characterCustomize)
                {
                    dropoffData.npcClothes[i] = characterCustomize.GetClothesData();
                }
            }
        }
        dropOffQueue.Enqueue(dropoffData);

        // Starts the coroutine only if none is running; a running one picks up this batch from the
        // queue itself.
        if(dropOffUpdateCoroutine == null)
        {
            dropOffUpdateCoroutine = StartCoroutine(DropOffUpdate());
        }
    }

    private IEnumerator DropOffUpdate()
    {
        WaitForSeconds showTime = new WaitForSeconds(6f);
        WaitForSeconds delay = new WaitForSeconds(1f);

        while(dropOffQueue.Count > 0)
        {
            var dropOffData = dropOffQueue.Dequeue();
            
            // Each passenger takes a distinct random slot. With two passengers, the first picks
            // from {0,1,2}; if it gets slot 1, the second picks from {0,2}.
            var availablePositionIndicies = new List<int>() { 0, 1, 2 };

            List<CharacterCustomize> npcs = new List<CharacterCustomize>();
            for (int i = 0; i < dropOffData.npcClothes.Length; ++i)
            {
                int randomIndex = UnityEngine.Random.Range(0, availablePositionIndicies.Count);
                int chosenIndex = availablePositionIndicies[randomIndex];

                // An empty slot still uses up its index, so that passenger is skipped instead of
                // being moved to another slot.
                var npcCharacter = npcControllers[chosenIndex] ? npcControllers[chosenIndex].GetComponent<CharacterCustomize>() : null;
                if (npcCharacter)
                {
                    npcCharacter.SetClothesData(dropOffData.npcClothes[i]);
                    npcs.Add(npcCharacter);
                }

                availablePositionIndicies.RemoveAt(randomIndex);
            }
            availablePositionIndicies.Clear();
            availablePositionIndicies = null;
                
            
            ServerReappearNPCs(npcs);
            // The true flag starts the drop-off sound on every client, and the false flag sent
            // after the six-second show stops it.
            networkObject.SendRPC(RPC_CLIENT_DROPOFF_EVENT, RPCRecievers.All, true);
            yield return showTime;

            ServerVanishNPCs(npcs);
            networkObject.SendRPC(RPC_CLIENT_DROPOFF_EVENT, RPCRecievers.All, false);
            yield return delay;
        }
        // Cleared when the queue runs empty, so ServerEnqueuDropoff starts a new coroutine for the
        // next batch.
        dropOffUpdateCoroutine = null;
    }

    private void ServerVanishNPCs(List<CharacterCustomize> npcs)
    {
        for(int i = 0; i< npcs.Count; ++i)
        {
            if(npcs[i] && npcs[i].GetComponent<CharacterCustomize>())
            {
                VanishComponent.Vanish(npcs[i].gameObject);
            }
        }   
    }

    private void ServerReappearNPCs(List<CharacterCustomize> npcs)
    {
        for (int i = 0; i < npcs.Count; ++i)
        {
            if (npcs[i] && npcs[i].GetComponent<CharacterCustomize>())
            {
                VanishComponent.Reappear(npcs[i].gameObject);
            }
        }
    }
    
    private void ClientDropOffEvent(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bPlay = reader.ReadBoolean();
        if (eventEmitter)
        {
            if (bPlay)
            {
                eventEmitter.Play();
            }
            else
            {
                eventEmitter.Stop();
            }
        }
    }

    private void ClientSetObjectiveVisible(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already acted on this request before sending the RPC, so it ignores the
        // message.
        if (networkObject.IsServer())
            return;

        // The visibility flag is read only after the player resolves to a local controller;
        // otherwise the message is dropped.
        uint playerNetworkID = reader.ReadUInt32();
        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(playerNetworkID);

        if (playerController && playerController.IsLocal())
        {
            bool bVisible = reader.ReadBoolean();
            SetObjectiveZoneVisible(playerController, bVisible);
        }
    }
}
