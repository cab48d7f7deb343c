/*
 * Runs a job in which players put out the burning flames placed under this object and are paid per
 * flame. On the server, each flame that goes out is removed from the list and counted in the job
 * information. Each player on the job is then told to play a sound, and the job completes when no
 * flames remain. Clients show a minimap icon on each flame, remove it as the flame goes out, and
 * show an objective with the flames taken out, the total and the money earned.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Unity adds a JobMissionTimer to the object if one is missing.
/// </summary>
[RequireComponent(typeof(JobMissionTimer))]
public class FireFighterJobMission : JobMission
{
    private byte RPC_CLIENT_FLAME_TAKEN_OUT;

    private FireFighterJobInformation jobInformation = new FireFighterJobInformation();

    [SerializeField]
    private int moneyPerFlame = 5;

    [SerializeField]
    private Sprite flameMinimapIconSprite;

    [SerializeField]
    private LocalizedString objectiveString;
    [SerializeField]
    [FMODUnity.EventRef]
    private string fireExtinguishedSound = "event:/UI/UI_FireExtinguished";

    private List<BurningFlame>
        burningFlames = new List<BurningFlame>(); // the burning flames that are within the scope of the mission

    protected override void Awake()
    {
        base.Awake();

        // Fills the list in place with the active child flames present at Awake.
        GetComponentsInChildren<BurningFlame>(burningFlames);
        for (int i = 0; i < burningFlames.Count; i++)
        {
            BurningFlame burningFlame = burningFlames[i];
            if (burningFlame)
            {
                burningFlame.onTakenOut += OnFlameTakenOut;
            }
        }

        // The total is fixed here; burningFlames shrinks on the server, but outOfFlames keeps this
        // starting count.
        jobInformation.outOfFlames = burningFlames.Count;
        jobInformation.takenOutFlames = 0;
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_FLAME_TAKEN_OUT = networkObject.RegisterRPC(ClientFlameTakenOut);
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (objective)
        {
            // With 3 of 8 flames out and moneyPerFlame 5, the objective shows 3, 8 and 15.
            objective.SetJobObjective(
                objectiveString.GetLocalizedString(jobInformation.takenOutFlames, jobInformation.outOfFlames, jobInformation.takenOutFlames * moneyPerFlame),
                playerController,
                true);
        }
    }

    protected override void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(playerController, jobStartedTimeStep);

        // on each burningflame that is going to be taken out, create a minimap icon
        for (int i = 0; i < burningFlames.Count; i++)
        {
            BurningFlame burningFlame = burningFlames[i];
            if (burningFlame)
            {
                MinimapIcon minimapIcon = burningFlame.GetComponent<MinimapIcon>();
                if (!minimapIcon)
                {
                    // A new icon is hidden from everyone and is then shown only to this player
                    // below.
                    minimapIcon = burningFlame.gameObject.AddComponent<MinimapIcon>();
                    if (minimapIcon)
                    {
                        minimapIcon.HideAll(); // start hidden
                        minimapIcon.SetIcon(flameMinimapIconSprite, MinimapCategory.ActiveJob);
                        minimapIcon.SetClampToMinimap(true);
                    }
                }

                if (minimapIcon)
                {
                    minimapIcon.Show(playerController);
                }
            }
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        // Pays for the flames taken out so far, for example 4 × 5 = 20, even if some flames are
        // still burning.
        UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, jobInformation.takenOutFlames * moneyPerFlame);
    }

    private void OnFlameTakenOut(BurningFlame flame)
    {
        // The icon is removed wherever this callback runs, on the server or on a client.
        if (flame)
        {
            // remove the minimap icon
            MinimapIcon minimapIcon = flame.GetComponent<MinimapIcon>();
            if (minimapIcon)
            {
                Destroy(minimapIcon);
            }
        }

        if (networkObject != null && networkObject.IsServer())
        {
            // on server
            if (burningFlames.Remove(flame))
            {
                jobInformation.takenOutFlames++;

                // send the rpc to clients
                IterateControllersOnJob((controller) =>
                {
                    networkObject.SendRPC(RPC_CLIENT_FLAME_TAKEN_OUT, controller.networkObject.GetOwner());
                });
                ServerSendJobInformation();

                // Completes the job when the last flame goes out.
                if (burningFlames.Count == 0)
                {
                    ServerJobCompleted();
                }
            }
        }
    }

    private void ClientFlameTakenOut(HawkNetReader reader, HawkRPCInfo info)
    {
        // No data is read; the RPC only signals that one flame went out.
        FMODUnity.RuntimeManager.PlayOneShot(fireExtinguishedSound);
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }
}
