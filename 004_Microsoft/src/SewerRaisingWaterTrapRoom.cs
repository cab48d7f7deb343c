/*
 * Runs the water-trap room on the server. Pulling the water-trap lever sets the doors and starts
 * the rising water. When the last player leaves the room, the pipes, levers, water and doors are
 * reset. bTrapTriggered pairs the two, so each runs once per cycle.
 */
using HawkNetworking;
using UnityEngine;

public class SewerRaisingWaterTrapRoom : HawkNetworkBehaviour
{
    //Params
    [SerializeField] private ActionInteractLever[] levers;
    [SerializeField] private SewerRaisingWaterTrap waterTrap;
    [SerializeField] private ActionInteractLever waterTrapLever;
    [SerializeField] private AutomaticDoor startDoor;
    [SerializeField] private AutomaticDoor endDoor;
    [SerializeField] private WobblyPlayerCharacterTriggerNonNetworked roomTrigger;
    [SerializeField] private SewerRaisingWaterFlipPipeSystem[] allPipeSystems;
    //Vars
    private bool bTrapTriggered;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only a pull to true acts; releasing the lever by itself does nothing.
        waterTrapLever.onLeverPulledChanged.AddListener(OnWaterTrapLeverPulled);

        // The reset is tied to the room emptying, not to the water finishing.
        roomTrigger.onServerLastPlayerExit += OnServerLastPlayerExit;
    }

    private void OnWaterTrapLeverPulled(bool bPulled)
    {
        if (networkObject.IsServer())
        {
            if (bPulled)
            {
                ServerTriggerTrap();
            }
        }
    }

    private void ServerTriggerTrap()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (bTrapTriggered == true)
        {
            return;
        }
        // The flag is set before the lever is forced to pulled, so if that raises
        // onLeverPulledChanged again, the re-entry stops at the check above.
        bTrapTriggered = true;
        
        if (waterTrapLever)
        {
            waterTrapLever.ServerSetLeverPulled(true);
        }

        // The start door gets false and the end door true here; ServerResetTrap sets them back to
        // true and false.
        if (startDoor)
        {
            startDoor.Set(false);
        }
        if (endDoor)
        {
            endDoor.Set(true);
        }

        if (waterTrap)
        {
            waterTrap.ServerStartSimulateWater();
        }
    }

    private void ServerResetTrap()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (bTrapTriggered == false)
        {
            return;
        }
        bTrapTriggered = false;

        // Pipe systems close first, which also stops any staged opening before the levers and
        // water are reset.
        for (int i = 0; i < allPipeSystems.Length; i++)
        {
            if (allPipeSystems[i])
            {
                allPipeSystems[i].ServerClose();
            }
        }
        
        if (waterTrapLever)
        {
            waterTrapLever.ServerSetLeverPulled(false);
        }

        // Every entry in levers is set to unpulled; null entries are skipped.
        if (levers != null)
        {
            foreach (ActionInteractLever actionInteractLever in levers)
            {
                if (actionInteractLever)
                {
                    actionInteractLever.ServerSetLeverPulled(false);
                }
            }
        }

        if (waterTrap)
        {
            waterTrap.ServerResetSimulateWater();
        }

        if (startDoor)
        {
            startDoor.Set(true);
        }
        if (endDoor)
        {
            endDoor.Set(false);
        }
    }

    private void OnServerLastPlayerExit(PlayerCharacter playerCharacter)
    {
        ServerResetTrap();
    }
}
