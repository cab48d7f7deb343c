/*
 * A checkpoint variant where making one option available removes every other available option for
 * that player, except those listed in stayAvaliable. A player therefore holds the newest
 * checkpoint plus the kept options. Kept options are made available to each controller when it is
 * assigned, on the server only.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Obsolete]
public class RespawnSystemCheckpoints : RespawnSystem
{
    [SerializeField] private List<RespawnOption> stayAvaliable = new List<RespawnOption>();
    
    protected override void Awake()
    {
        // Ensures the list exists before base.Awake, which may already call the hooks that read
        // it.
        if (this.stayAvaliable == null)
        {
            this.stayAvaliable = new List<RespawnOption>();
        }
        
        base.Awake();
    }

    protected override void OnMakeAvaliable(RespawnOption respawnOption, PlayerController playerController)
    {
        if (this.avaliablePlayerRespawnOptions.TryGetValue(playerController, out List<int> avaliableRespawnOptions))
        {
            // The base adds the new index before calling this hook, so the new option is in the
            // list and is skipped by the respawnOption != option test. The loop walks backwards
            // because MakeUnavaliable removes from this list.
            for (int i = avaliableRespawnOptions.Count - 1; i >= 0; i--)
            {
                RespawnOption option = this.GetRespawnOption(avaliableRespawnOptions[i]);
                if (option && respawnOption != option && !this.stayAvaliable.Contains(option))
                {
                    MakeUnavaliable(option, playerController);
                }
            }
        }
        
        base.OnMakeAvaliable(respawnOption, playerController);
    }

    protected override void OnMakeUnavaliable(RespawnOption respawnOption, PlayerController playerController)
    {
        base.OnMakeUnavaliable(respawnOption, playerController);
    }

    protected override void OnAssignedPlayerController(PlayerController playerController)
    {
        base.OnAssignedPlayerController(playerController);

        // networkObject may not exist yet when the hook runs, so it is checked first.
        if (this.networkObject != null && this.networkObject.IsServer() && this.stayAvaliable != null)
        {
            foreach (RespawnOption respawnOption in this.stayAvaliable)
            {
                if (respawnOption)
                {
                    respawnOption.MakeAvaliable(playerController);
                }
            }
        }
    }

    protected override void OnUnassignedPlayerController(PlayerController playerController)
    {
        base.OnUnassignedPlayerController(playerController);
    }
}
