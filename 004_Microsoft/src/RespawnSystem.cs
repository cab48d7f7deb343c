/*
 * Tracks, on the server, which respawn options each player controller may use, and copies that set
 * to the client that owns the controller. Options are the RespawnOption children, each known by
 * its index in respawnOptions. A player entering the trigger is registered and given the default
 * options. A player leaving is queued and cleared a moment later. Any change marks the player
 * dirty. Once per frame the ServerUpdate coroutine sends each dirty player's full index list, and
 * the client handler replaces its copy. HandleRespawning turns the filtered list into a respawn
 * request, either chosen at once or picked by the player from a prompt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using Object = UnityEngine.Object;

[RequireComponent(typeof(WobblyPlayerCharacterTrigger))]
public class RespawnSystem : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC id set in RegisterRPCs; ServerUpdate uses it to send option lists.
    /// </summary>
    private byte RPC_CLIENT_UPDATE_AVALIABLE_RESPAWN_OPTIONS;
    
    /// <summary>
    /// Picks how GetRespawnOptions filters a player's options.
    /// </summary>
    [SerializeField] private RespawnSystemRespawnMode respawnMode;
    /// <summary>
    /// When false, HandleRespawning always picks the option itself and never shows a prompt.
    /// </summary>
    [SerializeField] private bool bAllowPlayerOption = true;
    
    // Holds all the respawn options this system has
    protected List<RespawnOption> respawnOptions = new List<RespawnOption>();

    // Holds a list of currently avaliable respawn options
    protected Dictionary<PlayerController, List<int>> avaliablePlayerRespawnOptions = new Dictionary<PlayerController, List<int>>();
    /// <summary>
    /// Players whose list changed since the last ServerUpdate tick; it holds no duplicates and is
    /// cleared after each send.
    /// </summary>
    private List<PlayerController> dirtyRespawnOptions = new List<PlayerController>();
    /// <summary>
    /// One packet object reused both to send and to receive; its options list is cleared or
    /// overwritten before each use.
    /// </summary>
    private RespawnSystemPacket packetCache = new RespawnSystemPacket();

    // Holds a list of respawn controllers queued awaiting to be destroyed
    // Prevents players who left and rejoined again without their character being destroyed from messing up avaliable respawns
    private List<KeyValuePair<PlayerController, float>> pendingRespawnControllers = new List<KeyValuePair<PlayerController, float>>();
    
    private WobblyPlayerCharacterTrigger characterTrigger;
    private DefaultRespawnOption[] defaultRespawnOptions;
    
    protected override void Awake()
    {
        base.Awake();

        this.characterTrigger = GetComponent<WobblyPlayerCharacterTrigger>();
        // Default options are given to every player who enters the trigger.
        this.defaultRespawnOptions = GetComponentsInChildren<DefaultRespawnOption>();
        // Cache all avaliable respawn options
        GetComponentsInChildren(this.respawnOptions);
        if (this.respawnOptions != null)
        {
            for (int i = 0; i < this.respawnOptions.Count; i++)
            {
                RespawnOption option = this.respawnOptions[i];
                if (option)
                {
                    option.SetRespawnSystem(i, this);
                }
            }
        }
        
        if (this.characterTrigger)
        {
            // Setup callbacks
            List<PlayerCharacter> pCharacters = this.characterTrigger.GetOverlappingPlayers();
            // Players already inside the trigger at Awake are handled as if they had just entered,
            // because the events only report later entries.
            for (int i = 0; i < pCharacters.Count; i++)
            {
                if (pCharacters[i])
                {
                    OnServerPlayerEnter(pCharacters[i]);
                }
            }
            this.characterTrigger.onServerPlayerEnter += this.OnServerPlayerEnter;
            this.characterTrigger.onServerPlayerExit += this.OnServerPlayerExit;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        this.RPC_CLIENT_UPDATE_AVALIABLE_RESPAWN_OPTIONS = networkObject.RegisterRPC(ClientUpdateAvaliableRespawnOptions);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // A coroutine cannot start on an inactive GameObject, so an inactive system on the server
        // sends no updates.
        if (networkObject.IsServer() && this.gameObject.activeInHierarchy)
        {
            StartCoroutine(this.ServerUpdate());
        } 
    }

    protected override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        // Subscribes controllers that already exist, then uses the static events for ones assigned
        // later.
        UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(this.OnAssignedPlayerController);
        GameInstance.onAssignedPlayerController += this.OnAssignedPlayerController;
        GameInstance.onUnassignedPlayerController += this.OnUnassignedPlayerController;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (UnitySingleton<GameInstance>.InstanceExists)
        {
            // Runs the unassign handler for each controller, which unsubscribes it and drops its
            // entry.
            UnitySingleton<GameInstance>.GetRawInstance().IteratePlayerControllers(this.OnUnassignedPlayerController);
            GameInstance.onAssignedPlayerController -= this.OnAssignedPlayerController;
            GameInstance.onUnassignedPlayerController -= this.OnUnassignedPlayerController;
        }

        foreach (KeyValuePair<PlayerController, List<int>> pair in this.avaliablePlayerRespawnOptions)
        {
            // Tells each player still tracked here to stop using this system.
            if (pair.Key)
            {
                pair.Key.RemoveRespawnSystem(this);
            }
        }
    }

    private IEnumerator ServerUpdate()
    {
        while (true)
        {
            // Yields first, so each loop pass runs once per frame.
            yield return null;

            foreach (PlayerController playerController in this.dirtyRespawnOptions)
            {
                if (playerController)
                {
                    List<int> value = null;
                    // A player whose last option was removed has no entry, so an empty list is
                    // sent and the client's copy is cleared.
                    this.avaliablePlayerRespawnOptions.TryGetValue(playerController, out value);
                    this.packetCache.options.Clear();
                    if (value != null)
                    {
                        this.packetCache.options.AddRange(value);
                    }

                    // Goes only to the controller's owner. The payload is the controller's network
                    // id and then the serialized options, which is the order
                    // ClientUpdateAvaliableRespawnOptions reads them back.
                    this.networkObject.SendRPC(this.RPC_CLIENT_UPDATE_AVALIABLE_RESPAWN_OPTIONS, playerController.networkObject.GetOwner(), new object[]
                    {
                        playerController.networkObject.GetNetworkID(),
                        this.packetCache.SerializeNonAlloc()
                    });
                }
            }
            this.dirtyRespawnOptions.Clear();
            
            // Check if any pending respawn controllers and if they have respawned yet or not
            for (int i = this.pendingRespawnControllers.Count - 1; i >= 0; i--)
            {
                KeyValuePair<PlayerController, float> pair = this.pendingRespawnControllers[i];
                if (pair.Key)
                {
                    // Give controller 100ms to complete themselves before we attempt to remove
                    if (pair.Key.GetPlayerCharacter())
                    {
                        // Taken too long, just remove us
                        if (Time.time - pair.Value >= 0.1f)
                        {
                            // Clears the player's options, which queues a final dirty send, then
                            // drops this system from the controller and ends the pending entry.
                            this.MakeAllPlayerRespawnOptionsUnavaliable(pair.Key);
                            pair.Key.RemoveRespawnSystem(this);
                            this.pendingRespawnControllers.RemoveAt(i);
                        }
                    }
                    else
                    {
                        // With no character yet, the timestamp is refreshed every frame, so the
                        // 0.1 s window only starts once a character exists. For example, if a
                        // character reappears at t = 12.0, removal happens on the first frame at
                        // or after 12.1.
                        this.pendingRespawnControllers[i] = new KeyValuePair<PlayerController, float>(pair.Key, Time.time);
                    }
                }
                else
                {
                    // A destroyed controller is simply dropped from the queue.
                    this.pendingRespawnControllers.RemoveAt(i);
                }
            }
        }
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        PlayerController playerController = playerCharacter.GetPlayerController();
        // A player who re-enters while queued only loses the pending entry and keeps their
        // existing options. Only a player who was not queued is registered and given the default
        // options.
        if (playerController && this.pendingRespawnControllers.RemoveAll(x => x.Key == playerController) == 0 )
        {
            playerController.AddRespawnSystem(this);

            foreach (DefaultRespawnOption option in this.defaultRespawnOptions)
            {
                option.MakeAvaliable(playerController);
            }
        }
    }

    private void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        PlayerController playerController = playerCharacter.GetPlayerController();
        // Skips players already queued, so the earliest exit time is kept.
        if (playerController && this.pendingRespawnControllers.FindIndex(x => x.Key == playerController) == -1)
        {
            this.pendingRespawnControllers.Add(new KeyValuePair<PlayerController, float>(playerController, Time.time));
        }
    }

    /// <summary>
    /// Acts only for players tracked here, sending them through the same delayed exit path.
    /// </summary>
    private void OnServerPlayedDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        // Already handled through server player exit - do nothing other than verify
        if (this.avaliablePlayerRespawnOptions.ContainsKey(playerController))
        {
            OnServerPlayerExit(playerCharacter);
        }
    }

    /// <summary>
    /// Hook for subclasses; it runs only after the player's set has actually changed, and the base
    /// version just queues a send.
    /// </summary>
    protected virtual void OnMakeAvaliable(RespawnOption respawnOption, PlayerController playerController)
    {
        this.MakePlayerRespawnOptionsDirty(playerController);
    }

    protected virtual void OnMakeUnavaliable(RespawnOption respawnOption, PlayerController playerController)
    {
        this.MakePlayerRespawnOptionsDirty(playerController);
    }

    public void MakeAvaliable(RespawnOption respawnOption, PlayerController playerController)
    {
        if (this.respawnOptions == null)
        {
            return;
        }
        
        // The server holds the only set that is changed; clients get theirs through the RPC.
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        int respawnIndex = this.respawnOptions.IndexOf(respawnOption);
        if (respawnIndex >= 0)
        {
            if (this.avaliablePlayerRespawnOptions.TryGetValue(playerController, out List<int> avaliableRespawnOptions))
            {
                // Adding an index the player already has changes nothing and triggers no send.
                if (!avaliableRespawnOptions.Contains(respawnIndex))
                {
                    avaliableRespawnOptions.Add(respawnIndex);

                    this.OnMakeAvaliable(respawnOption, playerController);
                }
            }
            else
            {
                // A player's first option creates their entry.
                List<int> newList = new List<int>();
                newList.Add(respawnIndex);
                this.avaliablePlayerRespawnOptions.Add(playerController, newList);

                this.OnMakeAvaliable(respawnOption, playerController);
            }
        }
    }

    public void MakeUnavaliable(RespawnOption respawnOption, PlayerController playerController)
    {
        if (this.respawnOptions == null)
        {
            return;
        }
        
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        int respawnIndex = this.respawnOptions.FindIndex(x => x == respawnOption);
        if (respawnIndex >= 0 && this.avaliablePlayerRespawnOptions.TryGetValue(playerController, out List<int> avaliableRespawnOptions))
        {
            // Remove returns false if the player did not have the index, and then no hook runs.
            if (avaliableRespawnOptions.Remove(respawnIndex))
            {
                if (avaliableRespawnOptions.Count == 0)
                {
                    // Dont need to waste memory
                    this.avaliablePlayerRespawnOptions.Remove(playerController);
                }
                
                this.OnMakeUnavaliable(respawnOption, playerController);
            }
        }
    }

    protected void MakePlayerRespawnOptionsDirty(PlayerController playerController)
    {
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        // Keeps at most one pending send per player per frame, however many changes happen.
        if (!this.dirtyRespawnOptions.Contains(playerController))
        {
            this.dirtyRespawnOptions.Add(playerController);
        }
    }

    protected void MakeAllPlayerRespawnOptionsUnavaliable(PlayerController playerController)
    {
        if (this.avaliablePlayerRespawnOptions.TryGetValue(playerController, out List<int> avaliableRespawnOptions))
        {
            // Walks backwards because MakeUnavaliable removes entries from this same list.
            for (int i = avaliableRespawnOptions.Count - 1; i >= 0; i--)
            {
                RespawnOption option = this.GetRespawnOption(avaliableRespawnOptions[i]);
                if (option)
                {
                    MakeUnavaliable(option, playerController);
                }
            }
        }
    }

    public bool HandleRespawning(PlayerController playerController, bool bUseAllowPlayerOption)
    {
        List<RespawnOption> avaliableRespawnOptions = this.GetRespawnOptions(playerController);
        if (avaliableRespawnOptions != null && avaliableRespawnOptions.Count > 0)
        {
            // Chooses automatically when only one option exists, or when either the inspector
            // setting or the caller turns player choice off.
            if (avaliableRespawnOptions.Count == 1 || !this.bAllowPlayerOption || !bUseAllowPlayerOption)
            {
                // Respawn at single option available
                return this.HandleRespawning_SystemChoose(playerController, avaliableRespawnOptions);
            }
            else if (this.bAllowPlayerOption && bUseAllowPlayerOption)
            {
                // Allow player selecting option
                return this.HandleRespawning_GivePlayerOptions(playerController);
            }
        }

        // Returns false when the player has no options after filtering.
        return false;
    }
    
    protected virtual bool HandleRespawning_SystemChoose(PlayerController playerController, List<RespawnOption> respawnOptions)
    {
        // Takes the last entry. In ShowDefaultAndLatest that is the latest non-default option when
        // one exists; otherwise it is the last index in the stored order.
        RespawnOption respawnOption = respawnOptions[respawnOptions.Count - 1];
        if (respawnOption)
        {
            playerController.ClientRequestRespawn(respawnOption.GetIndex());
            return true;
        }

        return false;
    }
    
    protected bool HandleRespawning_GivePlayerOptions(PlayerController playerController)
    {
        // The total option count is a safe upper limit for the capacity.
        List<RespawnButtonAction> buttonsAvaliable = new List<RespawnButtonAction>(this.respawnOptions.Count);
        
        List<RespawnOption> respawnOptions = this.GetRespawnOptions(playerController);
        for (int i = 0; i < respawnOptions.Count; i++)
        {
            RespawnOption respawnOption = respawnOptions[i];
            if (respawnOption)
            {
                // Each button captures its own loop-local option, and it checks when clicked that
                // the controller still exists.
                buttonsAvaliable.Add(new RespawnButtonAction(respawnOption.GetRespawnSprite(), () =>
                {
                    if (playerController)
                    {
                        playerController.ClientRequestRespawn(respawnOption.GetIndex());
                    }
                }));
            }
        }

        if (buttonsAvaliable.Count > 0)
        {
            // A prompt is shown only when at least one button exists; the return value says
            // whether one was shown.
            UnitySingleton<UIPromptsCanvas>.Instance.ShowRespawnPrompt(buttonsAvaliable.ToArray());
            return true;
        }

        return false;
    }
    
    protected virtual void OnAssignedPlayerController(PlayerController playerController)
    {
        playerController.onServerPlayerDestroyed += this.OnServerPlayedDestroyed;
    }

    protected virtual void OnUnassignedPlayerController(PlayerController playerController)
    {
        playerController.onServerPlayerDestroyed -= this.OnServerPlayedDestroyed;
        // The controller's options are discarded together with its destroy subscription.
        this.avaliablePlayerRespawnOptions.Remove(playerController);
    }

    private void ClientUpdateAvaliableRespawnOptions(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // The server keeps the real set and ignores this update.
        if (this.networkObject.IsServer())
        {
            return;
        }
        
        uint playerControllerID = reader.ReadUInt32();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerID);
        if (playerController)
        {
            this.packetCache.Deserialize(reader.ReadBytesAndSize());

            List<int> avaliableRespawnOptions = null;
            if (this.avaliablePlayerRespawnOptions.TryGetValue(playerController, out avaliableRespawnOptions))
            {
                avaliableRespawnOptions.Clear();
                // Reuses the existing list and sizes it to the incoming count before the copy.
                avaliableRespawnOptions.Capacity = this.packetCache.options.Count;
            }    
            else
            {
                avaliableRespawnOptions = new List<int>(this.packetCache.options.Count);
                this.avaliablePlayerRespawnOptions.Add(playerController, avaliableRespawnOptions);
            }
            
            avaliableRespawnOptions.AddRange(this.packetCache.options);
        }
    }

    // Returns all respawn options that should appear for a player
    public virtual List<RespawnOption> GetRespawnOptions(PlayerController playerController)
    {
        // Never returns null; a player with no entry gets an empty list.
        List<RespawnOption> respawnOptions = new List<RespawnOption>();
        
        if (this.avaliablePlayerRespawnOptions.TryGetValue(playerController, out List<int> avaliableRespawnOptions))
        {
            switch (this.respawnMode)
            {
                case RespawnSystemRespawnMode.ShowAllAvaliable:
                {
                    for (int i = 0; i < avaliableRespawnOptions.Count; i++)
                    {
                        respawnOptions.Add(this.respawnOptions[avaliableRespawnOptions[i]]);
                    }
                    break;
                }
                // Returns all default options in stored order, plus only the last non-default one.
                // For example, stored indices [0 (default), 3, 5] give options 0 and 5.
                case RespawnSystemRespawnMode.ShowDefaultAndLatest:
                {
                    RespawnOption lastRespawnOption = null;
                    for (int i = 0; i < avaliableRespawnOptions.Count; i++)
                    {
                        RespawnOption respawnOption = this.respawnOptions[avaliableRespawnOptions[i]];
                        if (respawnOption is DefaultRespawnOption)
                        {
                            // Default respawn option
                            respawnOptions.Add(respawnOption);
                        }
                        else
                        {
                            lastRespawnOption = respawnOption;
                        }
                    }
                    
                    // Add last checkpoint if avaliable
                    if (lastRespawnOption)
                    {
                        respawnOptions.Add(lastRespawnOption);
                    }
                    break;
                }
            }
            return respawnOptions;
        }

        // A mode not handled by the switch also produces an empty list.
        return respawnOptions;
    }

    public RespawnOption GetAvaliableRespawnOption(PlayerController playerController, int respawnOption)
    {
        // A null controller or a negative index returns null.
        if (!playerController || respawnOption <= -1)
        {
            return null;
        }
        
        List<RespawnOption> respawnOptions = this.GetRespawnOptions(playerController);
        if (respawnOptions != null)
        {
            int latestIndex = 0;
            RespawnOption latestRespawnOption = null;
            // Returns the option whose index matches. Otherwise latestIndex stays 0 and every
            // index is at least 0, so the result is the last non-null option in the filtered list.
            foreach (RespawnOption respawn in respawnOptions)
            {
                if (respawn)
                {
                    if (respawn.GetIndex() == respawnOption)
                    {
                        return respawn;
                    }

                    if (latestIndex <= respawn.GetIndex())
                    {
                        latestRespawnOption = respawn;
                    }
                }
            }

            return latestRespawnOption;
        }

        return null;
    }

    public RespawnOption GetRespawnOption(int respawnOption)
    {
        // Lookup with a bounds check; it returns null for any index outside the list.
        if (respawnOption >= 0 && respawnOption < this.respawnOptions.Count)
        {
            return this.respawnOptions[respawnOption];
        }

        return null;
    }
}
