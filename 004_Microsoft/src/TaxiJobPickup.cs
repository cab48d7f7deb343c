/*
 * Manages a taxi pickup point on a networked object. It reports player vehicles that enter its
 * trigger through onVehicleEntered, shows or hides the objective zone, world icon and minimap icon
 * for each local player, and lets the server refresh, vanish and toggle the three waiting NPCs.
 * Visibility and activation changes made on the server reach clients through the two registered
 * RPCs, while a change made for a local player takes effect directly. NPCs start hidden locally in
 * NetworkStart, and ServerRefreshNPCs later reveals a random subset and tags each with
 * CharacterNPCRandomClothes.
 */
using FMODUnity;
using HawkNetworking;
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class TaxiJobPickup : HawkNetworkBehaviour
{
    /// <summary>
    /// The RPC IDs come from RegisterRPC and must be assigned before any SendRPC call uses them.
    /// </summary>
    private byte RPC_CLIENT_SET_ACTIVE;
    private byte RPC_CLIENT_SET_OBJECTIVE_VISIBLE;

    /// <summary>
    /// Raised with this pickup and the entering vehicle, but only after the repeat and NPC checks
    /// in OnTriggerEnterEvent pass.
    /// </summary>
    public Action<TaxiJobPickup, PlayerVehicle> onVehicleEntered;

    [SerializeField]
    private ColliderTriggerEvent triggerEvent;
    [SerializeField]
    private PlayerNPCController[] npcControllers;
    [SerializeField]
    private PlayerVisibilityRenderer objectiveZoneVisibility;

    [SerializeField]
    private Sprite minimapIconSprite;
    [SerializeField]
    private Sprite worldIconSprite;

    [SerializeField]
    private StudioEventEmitter eventEmitter;

    /// <summary>
    /// Holds the Time.time of the last accepted trigger entry rather than an elapsed duration, and
    /// is checked together with playerVehicle to drop repeat entries.
    /// </summary>
    private float timeSinceLastTrigger;

    private PlayerVehicle playerVehicle;

    protected override void OnValidate()
    {
        base.OnValidate();

        // Keeps the inspector array at exactly three slots: extra entries are cut off and missing
        // ones are filled with null, so every later loop sees length 3.
        Array.Resize(ref npcControllers, 3);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ACTIVE = networkObject.RegisterRPC(ClientSetActive);
        RPC_CLIENT_SET_OBJECTIVE_VISIBLE = networkObject.RegisterRPC(ClientSetObjectiveVisible);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // The trigger is optional; without it no vehicle entry is ever reported.
        if (triggerEvent)
        {
            triggerEvent.onTriggerEnter.AddListener(OnTriggerEnterEvent);
        }

        for (int i = 0; i < npcControllers.Length; i++)
        {
            if (npcControllers[i])
            {
                // Each NPC is hidden only on this machine at start, and the server later decides
                // which ones reappear.
                VanishComponent.SetVisibleLocal(npcControllers[i].gameObject, false);
            }
        }
    }

    private void OnTriggerEnterEvent(ColliderTriggerEvent arg0, Collider collider)
    {
        // The lookup checks the collider and then its parents, so a hit on any child collider of a
        // vehicle still resolves to the vehicle.
        PlayerVehicle playerVehicle = collider.GetComponentElseParent<PlayerVehicle>();
        if (playerVehicle)
        {
            // Repeat enter events from the same vehicle within 0.1 seconds, such as several of its
            // colliders touching the trigger together, are dropped; a different vehicle is never
            // throttled.
            if (playerVehicle == this.playerVehicle && Time.time - timeSinceLastTrigger < 0.1f)
            {
                return;
            }

            // While any NPC still carries the CharacterNPCRandomClothes component added by
            // ServerRefreshNPCs, the entry is ignored and neither the time nor the vehicle is
            // recorded.
            for (int i = 0; i < npcControllers.Length; i++)
            {
                if (npcControllers[i].GetComponent<CharacterNPCRandomClothes>() != null)
                {
                    return;
                }
            }

            
            timeSinceLastTrigger = Time.time;
            this.playerVehicle = playerVehicle;
            onVehicleEntered?.Invoke(this, playerVehicle);
        }
    }

    public void SetObjectiveZoneVisible(PlayerController playerController, bool bVisible)
    {
        // Only the local player's own instance changes visuals. For a remote player the server
        // sends the RPC to that player's owner instead, and a client that is neither local nor
        // server does nothing.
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

            if (worldIconSprite)
            {
                WorldIcon worldIcon = gameObject.GetComponent<WorldIcon>();

                // Icon components are created on the first call that needs them, and the sprite is
                // set only at that point.
                if (!worldIcon)
                {
                    worldIcon = gameObject.AddComponent<WorldIcon>();

                    worldIcon.SetSprite(worldIconSprite);
                }

                if (worldIcon)
                {
                    if (bVisible)
                    {
                        worldIcon.Show(playerController);
                    }
                    else
                    {
                        worldIcon.Hide(playerController);
                    }
                }

            }

            if (minimapIconSprite)
            {
                MinimapIcon minimapIcon = gameObject.GetComponent<MinimapIcon>(); ;

                if (!minimapIcon)
                {
                    minimapIcon = gameObject.AddComponent<MinimapIcon>();

                    minimapIcon.SetIcon(minimapIconSprite, MinimapCategory.ActiveJob);
                    minimapIcon.SetClampToMinimap(true);
                    // The new icon starts hidden for everyone, so it appears only for players
                    // passed to Show below.
                    minimapIcon.HideAll();
                }

                if (minimapIcon)
                {
                    if (bVisible)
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
            // The argument order, network ID and then the flag, must match the read order in
            // ClientSetObjectiveVisible.
            networkObject.SendRPC(RPC_CLIENT_SET_OBJECTIVE_VISIBLE, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), bVisible);
        }
    }

    /// <summary>
    /// This runs only on the server and does nothing on clients; it shows a random subset of NPCs
    /// with new clothes and vanishes the rest.
    /// </summary>
    public void ServerRefreshNPCs()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            int amountthatWillChangeClothes = 0;

            bool[] npcWillChangeClothes = new bool[npcControllers.Length];

            for (int i = 0; i < npcControllers.Length; i++)
            {
                // Each NPC has an even chance to be picked.
                bool willChange = UnityEngine.Random.value >= 0.5f;

                if (willChange)
                {
                    amountthatWillChangeClothes++;
                }

                npcWillChangeClothes[i] = willChange;
            }

            if (amountthatWillChangeClothes == 0)
            {
                // This guarantees at least one pick: if all three NPCs roll false, one index from
                // 0 to 2 is forced to true.
                npcWillChangeClothes[UnityEngine.Random.Range(0, npcWillChangeClothes.Length)] = true;
            }

            for (int i = 0; i < npcControllers.Length; i++)
            {
                // NPCs without character customization are left untouched, neither revealed nor
                // vanished.
                if (!npcControllers[i].GetCharacterCustomize())
                {
                    continue;
                }

                if (npcWillChangeClothes[i])
                {
                    VanishComponent.Reappear(npcControllers[i].gameObject);

                    npcControllers[i].gameObject.AddComponent<CharacterNPCRandomClothes>();
                }
                else
                {
                    VanishComponent.Vanish(npcControllers[i].gameObject);
                }
            }
        }
    }

    public void SetGameObjectActive(bool bActive)
    {
        if (networkObject == null)
        {
            return;
        }

        // The server broadcasts the state and also applies it itself, because ClientSetActive
        // returns early on the server.
        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE, true, RPCRecievers.All, bActive);

            SetGameObjectActive_Internal(bActive);
        }
        else
        {
            Debug.LogError("Only the server can set this object to active or not");
        }

    }

    private void SetGameObjectActive_Internal(bool bActive)
    {
        this.gameObject.SetActive(bActive);

        // If an emitter is set, it plays while the pickup is active and stops when the pickup is
        // deactivated.
        if (eventEmitter)
        {
            if (bActive)
            {
                eventEmitter.Play();
            }
            else
            {
                eventEmitter.Stop();
            }
        }
    }

    public void ServerVanishNPCS()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        for (int i = 0; i < npcControllers.Length; i++)
        {
            // Only NPCs whose own GameObject is active are vanished.
            if (npcControllers[i].gameObject.activeSelf)
            {
                VanishComponent.Vanish(npcControllers[i].gameObject);
            }
        }
    }

    private void ClientSetObjectiveVisible(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server ignores this RPC, since it applies visibility through SetObjectiveZoneVisible
        // directly.
        if (networkObject.IsServer())
        {
            return;
        }

        // The network ID is read first. The flag is read only when that ID resolves to a local
        // player; otherwise the rest of the message is left unread.
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController && playerController.IsLocal())
        {
            bool bVisible = reader.ReadBoolean();

            SetObjectiveZoneVisible(playerController, bVisible);
        }
    }

    private void ClientSetActive(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        SetGameObjectActive_Internal(reader.ReadBoolean());
    }

    /// <summary>
    /// This returns the serialized array itself, so callers see and can change the same three
    /// slots.
    /// </summary>
    public PlayerNPCController[] GetNPCs()
    {
        return npcControllers;
    }
}
