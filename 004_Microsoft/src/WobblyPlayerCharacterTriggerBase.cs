/*
 * Tracks which player characters are inside a trigger volume and raises enter and exit events at
 * three scopes: every player, server side, and players this peer owns. Physics callbacks run only
 * on the server, where per-character contact counts decide real enters and exits; each change
 * edits the id list in triggerData and schedules one deferred RPC carrying the whole list. Clients
 * accept only newer lists, diff them against the previous one, exit characters that vanished and
 * wait for new ones to spawn and get a controller before entering them. A newly connected client
 * is sent the current list directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class WobblyPlayerCharacterTriggerBase : HawkNetworkSubBehaviour, IPhysicsCullingCallback
{
    /// <summary>
    /// Server contact count per character: a character touching with several colliders enters on
    /// the first contact and exits only when its count reaches zero.
    /// </summary>
    private Dictionary<PlayerCharacter, int> overlapping = new Dictionary<PlayerCharacter, int>();
    /// <summary>
    /// Subset of overlappingPlayers whose network object this peer owns.
    /// </summary>
    private List<PlayerCharacter> overlappingLocalPlayers = new List<PlayerCharacter>();
    private List<PlayerCharacter> overlappingPlayers = new List<PlayerCharacter>();
    /// <summary>
    /// Network ids currently inside; on the server it is what gets sent, on clients it is
    /// overwritten by each accepted update.
    /// </summary>
    private WobblyPlayerCharacterTriggerData triggerData = new WobblyPlayerCharacterTriggerData();
    /// <summary>
    /// Client waits for newly listed characters to appear, keyed by network id so one id is never
    /// waited on twice.
    /// </summary>
    private Dictionary<uint, Coroutine> waitingForCharactersCoroutines = new Dictionary<uint, Coroutine>();
    protected bool bIsNetworked = true;

    public delegate void WobblyPlayerCharacterTriggerCallback(PlayerCharacter playerCharacter);

    public WobblyPlayerCharacterTriggerCallback onFirstLocalPlayerEnter;
    public WobblyPlayerCharacterTriggerCallback onLastLocalPlayerExit;
    public WobblyPlayerCharacterTriggerCallback onLocalPlayerEnter;
    public WobblyPlayerCharacterTriggerCallback onLocalPlayerExit;
    public WobblyPlayerCharacterTriggerCallback onServerFirstPlayerEnter;
    public WobblyPlayerCharacterTriggerCallback onServerLastPlayerExit;
    public WobblyPlayerCharacterTriggerCallback onServerPlayerEnter;
    public WobblyPlayerCharacterTriggerCallback onServerPlayerExit;
    public WobblyPlayerCharacterTriggerCallback onFirstPlayerEnter;
    public WobblyPlayerCharacterTriggerCallback onLastPlayerExit;
    public WobblyPlayerCharacterTriggerCallback onPlayerEnter;
    public WobblyPlayerCharacterTriggerCallback onPlayerExit;

    /// <summary>
    /// RPC id assigned in RegisterRPCs; the validate mask accepts it from the server only.
    /// </summary>
    private byte RPC_CLIENT_PLAYERS_UPDATE;

    /// <summary>
    /// Scratch list shared by all instances, holding the previous ids during ClientPlayersUpdate
    /// without a new allocation.
    /// </summary>
    private static List<uint> StaticPreviousCache = new List<uint>();

    private Coroutine serverSendAllPendingOnEnterEventsCoroutine = null;

    private static WaitForSeconds ShortWait = new WaitForSeconds(0.1f);

    /// <summary>
    /// Sequence stamped on each update; clients drop any packet whose id is not greater than the
    /// last one applied.
    /// </summary>
    private uint triggerPacketUpdateid = 0;

    protected virtual void Awake()
    {

    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAYERS_UPDATE = networkObject.RegisterRPC(ClientPlayersUpdate, RPCValidateMask.Server);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (networkObject.IsServer())
        {
            // Entries gathered before network start could not be broadcast, since sending needs a
            // server network object, so the list is pushed now.
            if (overlappingPlayers.Count > 0) ServerSendAllPendingOnEnterEvents();
        }

        WobblyNetworkManager.onServerPlayerConnected += OnServerPlayerConnected;
    }

    protected virtual void OnDestroy()
    {
        // Fires exit events for everyone still inside before this object goes away.
        ClearAll();

        //Remove network coroutines
        if (NetworkCoroutine.InstanceExists)
        {
            foreach (KeyValuePair<uint, Coroutine> coroutine in waitingForCharactersCoroutines)
            {
                if (coroutine.Value != null) NetworkCoroutine.GetRawInstance().StopCoroutine(coroutine.Value);
            }
            if (serverSendAllPendingOnEnterEventsCoroutine != null) NetworkCoroutine.GetRawInstance().StopCoroutine(serverSendAllPendingOnEnterEventsCoroutine);
        }

        WobblyNetworkManager.onServerPlayerConnected -= OnServerPlayerConnected;
    }

    private bool ClearAll()
    {
        var c = overlappingPlayers.Count;
        // Walks backwards because PlayerExit_Internal removes entries from overlappingPlayers
        // during the loop.
        for (int i = overlappingPlayers.Count - 1; i >= 0; i--)
        {
            if (overlappingPlayers[i])
            {
                //Remove Events
                overlappingPlayers[i].onPlayerDestroyed -= OnServerPlayerDestroyed;
                overlappingPlayers[i].onPlayerDestroyed -= PlayerExit_Internal;

                PlayerExit_Internal(overlappingPlayers[i]);
            }
        }
        overlappingPlayers.Clear();
        triggerData.charactersNetworkids.Clear();

        // True when anyone was inside, telling the caller clients must be updated.
        return c > 0;
    }

    private void OnServerPlayerConnected(HawkConnection connection)
    {
        if (overlappingPlayers.Count>0)
        {
            if (networkObject != null && networkObject.IsServer())
            {
                // Only the new connection gets the list; the shared counter still advances, so
                // other clients just skip a number, which their greater-than check allows.
                if (bIsNetworked) networkObject.SendRPC(RPC_CLIENT_PLAYERS_UPDATE, connection, ++triggerPacketUpdateid, triggerData.SerializeNonAlloc());
            }
        }
    }

    protected virtual void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        onFirstLocalPlayerEnter?.Invoke(playerCharacter);
    }

    protected virtual void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        onLastLocalPlayerExit?.Invoke(playerCharacter);
    }

    protected virtual void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        onLocalPlayerEnter?.Invoke(playerCharacter);
    }

    protected virtual void OnLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        onLocalPlayerExit?.Invoke(playerCharacter);
    }

    protected virtual void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        // Subscribed here so a destroyed character leaves through OnServerPlayerDestroyed;
        // OnServerPlayerExit and ClearAll unsubscribe it.
        playerCharacter.onPlayerDestroyed += OnServerPlayerDestroyed;
        onServerPlayerEnter?.Invoke(playerCharacter);
    }

    protected virtual void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        playerCharacter.onPlayerDestroyed -= OnServerPlayerDestroyed;
        onServerPlayerExit?.Invoke(playerCharacter);
    }

    protected virtual void OnServerFirstPlayerEnter(PlayerCharacter playerCharacter)
    {
        onServerFirstPlayerEnter?.Invoke(playerCharacter);
    }

    protected virtual void OnServerLastPlayerExit(PlayerCharacter playerCharacter)
    {
        onServerLastPlayerExit?.Invoke(playerCharacter);
    }

    private void PlayerEnter(PlayerCharacter playerCharacter)
    {
        // Server path: the id enters triggerData before events fire, then one deferred broadcast
        // is scheduled.
        if (!playerCharacter || playerCharacter.networkObject == null) return;
        if (playerCharacter.IsDestroyed()) return;

        triggerData.charactersNetworkids.Add(playerCharacter.networkObject.GetNetworkID());
        PlayerEnter_Internal(playerCharacter);
        ServerSendAllPendingOnEnterEvents();
    }

    private void PlayerEnter_Internal(PlayerCharacter playerCharacter)
    {
        if (playerCharacter == null || playerCharacter.IsDestroyed()) return;

        // Count before adding decides the first events: with 0 inside, both the server-first and
        // first-player events fire for this character.
        int oldplayercount = overlappingPlayers.Count;
        overlappingPlayers.Add(playerCharacter);

        if (playerCharacter.networkObject.IsServer())
        {
            if (oldplayercount == 0)
            {
                OnServerFirstPlayerEnter(playerCharacter);
            }
            OnServerPlayerEnter(playerCharacter);
        }

        // Disabling the character counts as leaving; PlayerExit_Internal removes this
        // subscription.
        playerCharacter.onDisable += PlayerExit;

        if (playerCharacter.networkObject.IsOwner())
        {
            overlappingLocalPlayers.Add(playerCharacter);

            // A count of 1 after adding means no owned player was inside before.
            if (overlappingLocalPlayers.Count == 1)
            {
                OnFirstLocalPlayerEnter(playerCharacter);
            }
            OnLocalPlayerEnter(playerCharacter);
        }

        if (oldplayercount == 0)
        {
            onFirstPlayerEnter?.Invoke(playerCharacter);
            OnPlayerFirstEntered(playerCharacter);
        }

        onPlayerEnter?.Invoke(playerCharacter);
        OnPlayerEnter(playerCharacter);
    }

    protected virtual void OnPlayerEnter(PlayerCharacter playerCharacter)
    {

    }

    protected virtual void OnPlayerExit(PlayerCharacter playerCharacter)
    {

    }

    protected virtual void OnPlayerFirstEntered(PlayerCharacter playerCharacter)
    {

    }

    protected virtual void OnPlayerLastExited(PlayerCharacter playerCharacter)
    {

    }

    private void PlayerExit(PlayerCharacter playerCharacter)
    {

        // Mirror of PlayerEnter: the id is removed first so the broadcast scheduled below already
        // lacks it.
        triggerData.charactersNetworkids.Remove(playerCharacter.networkObject.GetNetworkID());
        PlayerExit_Internal(playerCharacter);
        if (networkObject != null && networkObject.IsServer())
        {
            ServerSendAllPendingOnEnterEvents();
        }
    }

    private void PlayerExit_Internal(PlayerCharacter playerCharacter)
    {
        if (playerCharacter == null || playerCharacter.IsDestroyed()) return;

        // Drops the contact count too, so a later contact starts again at 1.
        overlapping.Remove(playerCharacter);

        bool removed = overlappingPlayers.Remove(playerCharacter);

        if (!playerCharacter) return;
        playerCharacter.onDisable -= PlayerExit;

        if (playerCharacter.networkObject == null) return;

        // A character not in the list fires no exit events, so a second exit for the same
        // character, such as disable followed by destroy, does nothing.
        if (!removed) return;


        if (playerCharacter.networkObject.IsServer())
        {
            // Checked after removal, so 0 means this character was the last one inside.
            if (overlappingPlayers.Count == 0)
            {
                OnServerLastPlayerExit(playerCharacter);
            }
            OnServerPlayerExit(playerCharacter);
        }

        if (playerCharacter.networkObject.IsOwner())
        {
            overlappingLocalPlayers.Remove(playerCharacter);

            if (overlappingLocalPlayers.Count == 0)
            {
                OnLastLocalPlayerExit(playerCharacter);
            }
            OnLocalPlayerExit(playerCharacter);
        }

        if (overlappingPlayers.Count == 0)
        {
            onLastPlayerExit?.Invoke(playerCharacter);
            OnPlayerLastExited(playerCharacter);
        }

        onPlayerExit?.Invoke(playerCharacter);
        OnPlayerExit(playerCharacter);
    }

    //IPhysicsCullingCallback:
    public void OnPhysicsCollidersEnabled()
    {

    }

    public void OnPhysicsCollidersDisabled()
    {
        // Characters are exited here when colliders are turned off, and clients are updated only
        // if anyone was inside.
        if (ClearAll())
        {
            ServerSendAllPendingOnEnterEvents();
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // Overlap detection is server-only; clients learn membership through ClientPlayersUpdate.
        if (!HawkNetworkManager.DefaultInstance.IsServer()) return;
        PlayerBody pb = (PlayerBody)other.gameObject.GetComponentInParent(typeof(PlayerBody));
        if (pb)
        {
            //Ignore clothing colliders. The clothing's player body will also fire this
            if (other.GetComponent<ClothingCollider>()) return;

            //Get the player character and enter
            PlayerCharacter pc = pb.GetPlayerCharacter();
            TriggerEnter(pc);
        }
    }

    private void TriggerEnter(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            // Repeat contacts only raise the count; only the first contact calls PlayerEnter.
            if(overlapping.TryGetValue(playerCharacter, out int c))
            {
                overlapping[playerCharacter] = overlapping[playerCharacter] + 1;
            }
            else
            {
                overlapping.Add(playerCharacter, 1);
                PlayerEnter(playerCharacter);
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!HawkNetworkManager.DefaultInstance.IsServer()) return;
        PlayerBody pb = (PlayerBody)other.gameObject.GetComponentInParent(typeof(PlayerBody));
        if (pb)
        {
            //Ignore clothing colliders. The clothing's player body will also fire this
            if (other.GetComponent<ClothingCollider>()) return;

            //Get the player character and exit
            PlayerCharacter pc = pb.GetPlayerCharacter();
            TriggerExit(pc);
        }
    }

    private void TriggerExit(PlayerCharacter playerCharacter)
    {
        if(playerCharacter && overlapping.TryGetValue(playerCharacter, out int c))
        {
            // Decrements and stores the count; e.g. two colliders inside give 2, the first exit
            // leaves 1, the second reaches 0 and the character exits.
            c = overlapping[playerCharacter] = overlapping[playerCharacter] - 1;
            if (c <= 0) PlayerExit(playerCharacter);
        }
    }

    private void OnServerPlayerDestroyed(PlayerCharacter playerCharacter)
    {
        PlayerExit(playerCharacter);
    }

    #region ServerRPCSend
    #region EventSend
    private void ServerSendAllPendingOnEnterEvents()
    {
        // The trigger itself is checked too, so a destroyed trigger does not start coroutines on
        // the shared NetworkCoroutine object.
        if (NetworkCoroutine.Instance && networkObject != null && networkObject.IsServer() && this)
        {
            // Restarting any pending send folds several changes into one RPC carrying the final
            // list.
            if (serverSendAllPendingOnEnterEventsCoroutine != null)
            {
                NetworkCoroutine.Instance.StopCoroutine(serverSendAllPendingOnEnterEventsCoroutine);
            }

            serverSendAllPendingOnEnterEventsCoroutine = NetworkCoroutine.Instance.StartCoroutine(ServerSendAllPendingOnEnterEventsCoroutine());
        }
    }

    private IEnumerator ServerSendAllPendingOnEnterEventsCoroutine()
    {
        // Waits one frame so all enters and exits from this step go out together.
        yield return null;

        if (networkObject != null && networkObject.IsServer() && bIsNetworked)
        {
            networkObject.SendRPC(RPC_CLIENT_PLAYERS_UPDATE, RPCRecievers.Others, ++triggerPacketUpdateid, triggerData.SerializeNonAlloc());
        }

        serverSendAllPendingOnEnterEventsCoroutine = null;
    }
    #endregion
    #endregion

    #region ClientRPCRecieve
    private void ClientPlayersUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        uint updateid = reader.ReadUInt32();
        // Drops stale or reordered packets: with 5 applied, 4 or 5 is ignored and 6 is applied.
        if(updateid <= triggerPacketUpdateid)
        {
            //Outdated packet
            return;
        }
        triggerPacketUpdateid = updateid;

        // Snapshot of the old list, taken before Deserialize overwrites triggerData.
        StaticPreviousCache.Clear();
        StaticPreviousCache.AddRange(triggerData.charactersNetworkids);

        triggerData.Deserialize(reader.ReadBytesAndSize());

        GameInstance gameInstance = GameInstance.Instance;

        // Ids missing from the new list exit now and cancel any pending spawn wait, so a character
        // that left before appearing never enters.
        for(int i = 0; i < StaticPreviousCache.Count; ++i)
        {
            if (!triggerData.charactersNetworkids.Contains(StaticPreviousCache[i]))
            {
                //Player leaving
                if (waitingForCharactersCoroutines.TryGetValue(StaticPreviousCache[i], out Coroutine c))
                {
                    if (c != null) NetworkCoroutine.Instance.StopCoroutine(c);
                    waitingForCharactersCoroutines.Remove(StaticPreviousCache[i]);
                }

                PlayerCharacter p = gameInstance.GetPlayerCharacterByNetworkID(StaticPreviousCache[i]);
                PlayerExit_Internal(p);
            }
        }

        // New ids enter only after WaitForPlayerCharacter finishes; the callback skips a null
        // result.
        for (int i = 0; i < triggerData.charactersNetworkids.Count; ++i)
        {
            if (!StaticPreviousCache.Contains(triggerData.charactersNetworkids[i]))
            {
                if(!waitingForCharactersCoroutines.ContainsKey(triggerData.charactersNetworkids[i]))
                    waitingForCharactersCoroutines.Add(triggerData.charactersNetworkids[i], NetworkCoroutine.Instance.StartCoroutine(WaitForPlayerCharacter(triggerData.charactersNetworkids[i], (pc) => 
                    {
                        if (pc) PlayerEnter_Internal(pc);
                    })));
            }
        }
    }

    private IEnumerator WaitForPlayerCharacter(uint networkid, System.Action<PlayerCharacter> onComplete)
    {
        PlayerCharacter playerCharacter = null;
        // Suspends until an object with this network id exists locally, then captures it.
        yield return NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerCharacter>(networkid, (x) =>
        {
            playerCharacter = x;
        });

        if (playerCharacter)
        {
            HawkTransformSync hawkTransformSync = playerCharacter.GetComponent<HawkTransformSync>();

            //Wait until the player character has recieved its position before firing events
            if(hawkTransformSync)
            {
                // Also ends the wait if the sync component is destroyed.
                yield return new WaitUntil(() => !hawkTransformSync || hawkTransformSync.HasRecievedInitialWithDelay());
            }
        }

        // A further 0.1 s delay from a static wait object shared by all triggers.
        yield return ShortWait;

        if (playerCharacter)
        {
            if (playerCharacter.GetPlayerController())
            {
                onComplete?.Invoke(playerCharacter);
            }
            else
            {
                // Waits for a controller, or ends early if the character is destroyed, in which
                // case the callback receives a dead object and skips it.
                yield return new WaitUntil(() => !playerCharacter || playerCharacter.GetPlayerController());
                onComplete?.Invoke(playerCharacter);
            }
        }
        else
        {
            onComplete?.Invoke(null);
        }
    }
    #endregion

    #region Condition
    public void ServerIterateOverlappingPlayerCharacters(Action<PlayerCharacter> expression)
    {
        if (expression != null)
        {
            // Reads the server contact dictionary, so a client that is not the server gets no
            // calls; destroyed keys are skipped.
            foreach (var c in overlapping)
            {
                if (c.Key)
                {
                    expression(c.Key);
                }
            }
        }
    }

    public bool IsServerCharactersOverlapping()
    {
        return overlapping.Count > 0;
    }

    public bool ContainsLocalPlayers()
    {
        return overlappingLocalPlayers.Count > 0;
    }

    public bool ContainsLocalPlayer(PlayerCharacter playerCharacter)
    {
        if (!playerCharacter) return false;
        return overlappingLocalPlayers.Contains(playerCharacter);
    }

    public bool ContainsPlayer(PlayerCharacter playerCharacter)
    {
        if (!playerCharacter) return false;
        // Checks the id list, so it is true on clients before the character's spawn wait finishes.
        return triggerData.charactersNetworkids.Contains(playerCharacter.networkObject.GetNetworkID());
    }

    public bool ContainsPlayers()
    {
        return overlappingPlayers.Count > 0;
    }

    public List<PlayerCharacter> GetOverlappingPlayers()
    {
        // Returns the live list, not a copy, so caller changes alter the trigger's state.
        return overlappingPlayers;
    }

    public List<PlayerCharacter> GetOverlappingLocalPlayers()
    {
        return overlappingLocalPlayers;
    }

    #endregion
}
