/*
 * Fades nearby local players' screens to black and teleports them to spawn points once all
 * requirements hold. Check runs on network start, when a local player enters the trigger and when
 * a requirement variable changes, at most once per half second. For each controller in range it
 * starts a fade. When that fade completes, the client asks the server by RPC to spawn the player's
 * character at a spawn point chosen by its position in the list, then fades back and applies the
 * teleport variable setters. Controllers still mid-fade are tracked so that destruction can call
 * Fade_Out on them.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class MissionCommonComponentTeleportPlayer : HawkNetworkSubBehaviour
{
    byte RPC_SERVER_TELEPORT_PLAYER;

    [SerializeField]
    MissionCommonComponentRequirement[] requirements;
    [SerializeField]
    PlayerControllersRadius controllersRadius;
    [SerializeField]
    MissionCommonVarSetter[] onTeleportedVarsSet;
    [SerializeField]
    PlayerCharacterSpawnPoint[] spawnPoints;

    [SerializeField]
    WobblyPlayerCharacterTrigger characterTrigger;

    /// <summary>
    /// Cached in Awake, which runs before OnEnable, so the same delegate instance is both
    /// registered and removed.
    /// </summary>
    WorldMissionCommon.OnMissionCommonVariableChanged variableChanged;
    /// <summary>
    /// Time of the last accepted Check; it starts at zero.
    /// </summary>
    float timeSinceTeleport;

    /// <summary>
    /// Created on first use; holds the controllers whose fade has started but whose completion
    /// callback has not yet run.
    /// </summary>
    List<PlayerController> fadingControllers;

    private void Awake()
    {
        variableChanged = VariableChanged;
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_TELEPORT_PLAYER = networkObject.RegisterRPC(ServerTeleportPlayer);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // If this Check starts fades, the per-player Check calls below in the same frame fall
        // inside the half-second throttle and do nothing.
        Check();

        var currentOverlappingLocalPlayers = characterTrigger.GetOverlappingLocalPlayers();

        for(int i = currentOverlappingLocalPlayers.Count - 1; i >= 0; --i)
        {
            OnLocalPlayerEnter(currentOverlappingLocalPlayers[i]);
        }

        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
    }
    /// <summary>
    /// The entering character is not used; Check handles every controller that controllersRadius
    /// returns.
    /// </summary>
    private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        Check();
    }

    private void OnEnable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                requirements[i].SetupVariableChangeCallback(variableChanged);
            }
        }
    }

    private void OnDisable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                requirements[i].UnsetupVariableChangeCallback(variableChanged);
            }
        }
    }

    /// <summary>
    /// Calls Fade_Out on any controller still waiting for its fade callback, so no screen is left
    /// faded by an unfinished teleport.
    /// </summary>
    private void OnDestroy()
    {
        if (fadingControllers != null)
        {
            foreach (var controller in fadingControllers)
            {
                if (controller)
                {
                    PlayerBasedUI playerBasedUI = controller.GetPlayerBasedUI();
                    if (playerBasedUI)
                    {
                        UIPlayerBasedEffectsCanvas uiEffectsCanvas = playerBasedUI.GetUIEffectsCanvas();
                        if (uiEffectsCanvas)
                        {
                            UIPlayerBasedEffectsFade fadeCircleEffect = uiEffectsCanvas.GetFadeCircleEffect();
                            if (fadeCircleEffect)
                            {
                                fadeCircleEffect.Fade_Out(0.5f);
                            }
                        }
                    }
                }
            }
        }
    }

    void VariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        Check();
    }

    private void Check()
    {
        if (HasMetRequirements())
        {
            if (networkObject != null)
            {
                if (spawnPoints != null && spawnPoints.Length > 0)
                {
                    // Example: a Check at 10.0 proceeds and stores 10.0, one at 10.3 is skipped,
                    // and one at 10.5 proceeds.
                    if (Time.time - timeSinceTeleport >= 0.5f)
                    {
                        timeSinceTeleport = Time.time;

                        List<PlayerController> controllers = controllersRadius.GetPlayerControllers(true);

                        for (int i = 0; i < controllers.Count; ++i)
                        {
                            PlayerController thisController = controllers[i];
                            if (thisController)
                            {
                                PlayerBasedUI playerBasedUI = thisController.GetPlayerBasedUI();
                                if (playerBasedUI)
                                {
                                    UIPlayerBasedEffectsCanvas uiEffectsCanvas = playerBasedUI.GetUIEffectsCanvas();
                                    if (uiEffectsCanvas)
                                    {
                                        UIPlayerBasedEffectsFade fadeCircleEffect = uiEffectsCanvas.GetFadeCircleEffect();
                                        if (fadeCircleEffect)
                                        {
                                            // Example: 3 spawn points and 5 controllers give
                                            // indices 0, 1, 2, 0, 1. i counts every list entry,
                                            // including any skipped by the null checks above.
                                            int spawnPointIndex = i % spawnPoints.Length;

                                            if (fadingControllers == null)
                                            {
                                                fadingControllers = new List<PlayerController>();
                                            }
                                            fadingControllers.Add(thisController);

                                            // The lambda captures thisController, fadeCircleEffect
                                            // and spawnPointIndex for this iteration; the
                                            // controller leaves fadingControllers when the fade
                                            // finishes.
                                            fadeCircleEffect.Fade_In(0.5f, Color.black, () =>
                                            {
                                                fadingControllers.Remove(thisController);
                                                if (thisController && networkObject != null)
                                                {
                                                    // The network ID is sent first and the spawn index
                                                    // second as a byte, matching the order of reads in
                                                    // ServerTeleportPlayer.
                                                    networkObject.SendRPC(RPC_SERVER_TELEPORT_PLAYER, RPCRecievers.Server, thisController.networkObject.GetNetworkID(), (byte)spawnPointIndex);
                                                }
                                                if (fadeCircleEffect)
                                                {
                                                    fadeCircleEffect.Fade_Out(1.0f);
                                                }
                                                // The setters run inside each controller's
                                                // completion callback, so with two controllers they
                                                // are applied twice.
                                                if (onTeleportedVarsSet != null)
                                                {
                                                    foreach (var onTeleportedVarSet in onTeleportedVarsSet)
                                                    {
                                                        onTeleportedVarSet.Apply(true);
                                                    }
                                                }
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    void ServerTeleportPlayer(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        uint networkID = reader.ReadUInt32();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);
        // Only the owning connection may teleport its controller; the spawn index is read only
        // after this check and a game mode lookup.
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
            if (gamemode)
            {
                byte spawnPointIndex = reader.ReadByte();
                // The received index is bounds-checked, and out-of-range requests are ignored.
                if (spawnPoints != null && spawnPoints.Length > spawnPointIndex)
                {
                    gamemode.SpawnPlayerCharacter(playerController, null, spawnPoints[spawnPointIndex]);
                }
            }
        }
    }

    /// <summary>
    /// Null or empty requirements count as met.
    /// </summary>
    bool HasMetRequirements()
    {
        if (requirements != null)
        {
            foreach(var requirement in requirements)
            {
                if (!requirement.IsRequirementsMet())
                {
                    return false;
                }
            }
        }

        return true;
    }
}
