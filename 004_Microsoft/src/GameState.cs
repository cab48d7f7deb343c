/*
 * Networked game-state base that looks up the scene's gamemode once in Awake and hands it out
 * through GetGamemode; its network start and RPC registration only defer to the base class.
 */
using HawkNetworking;
using Rewired;
using System;
using UnityEngine;
using UnityEngine.UIElements;

[DisallowMultipleComponent, RequireComponent(typeof(NetworkPrefab))]
[UnitySingleton(UnitySingletonAttribute.Type.RuntimeScene, true, "", false, true)]
public class BaseGameState : HawkNetworkBehaviour
{
    protected BaseGamemode gamemode;

    protected override void Awake()
    {
        base.Awake();

        // Null when no BaseGamemode is active in the loaded scenes, and GetGamemode then returns
        // null.
        gamemode = FindObjectOfType<BaseGamemode>();
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
    }

    public BaseGamemode GetGamemode()
    {
        return gamemode;
    }
};

public class BaseGameStateInstance : UnitySingleton<BaseGameState>
{

}
