using System.Collections;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Disco job: each player gets a free dance floor. On every beat one tile of each floor lights up;
/// a player standing on the lit tile when the beat ends scores a hit. Hits pay moneyPerHit when
/// the job finishes.
/// </summary>
public class DiscoJobMission : JobMission
{
    [SerializeField]
    private DiscoDanceFloorPlayer[] danceFloors = new DiscoDanceFloorPlayer[0];

    [SerializeField]
    private float secondsPerBeat = 1.5f;

    [SerializeField]
    private int beatsPerDance = 30;

    [SerializeField]
    private int moneyPerHit = 2;

    [SerializeField]
    private LocalizedString objectiveString;

    private readonly DiscoJobInformation jobInformation = new DiscoJobInformation();
    private Coroutine serverDanceCoroutine;

    public override void ServerJobStarted(PlayerController playerController)
    {
        base.ServerJobStarted(playerController);

        DiscoDanceFloorPlayer danceFloor = GetFreeDanceFloor();
        if (danceFloor != null && playerController)
        {
            danceFloor.controllerInUse = playerController;
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter && danceFloor.spawnPoint)
            {
                Transform spawnTransform = danceFloor.spawnPoint.GetSpawnTransform();
                playerCharacter.SetPlayerPositionAndRotation(spawnTransform.position, spawnTransform.rotation);
            }
        }

        if (serverDanceCoroutine == null)
        {
            serverDanceCoroutine = StartCoroutine(ServerDance());
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        for (int i = 0; i < danceFloors.Length; i++)
        {
            if (danceFloors[i].controllerInUse == playerController)
            {
                danceFloors[i].controllerInUse = null;
                if (danceFloors[i].grid)
                {
                    danceFloors[i].grid.SetLitTile(-1);
                }
            }
        }

        if (playerController && jobInformation.earnt > 0)
        {
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, jobInformation.earnt);
        }
    }

    private DiscoDanceFloorPlayer GetFreeDanceFloor()
    {
        for (int i = 0; i < danceFloors.Length; i++)
        {
            if (danceFloors[i] != null && danceFloors[i].IsFree())
            {
                return danceFloors[i];
            }
        }
        return null;
    }

    private IEnumerator ServerDance()
    {
        for (int beat = 0; beat < beatsPerDance; beat++)
        {
            for (int i = 0; i < danceFloors.Length; i++)
            {
                DiscoDanceFloorGrid grid = danceFloors[i].grid;
                if (grid && grid.GetTileCount() > 0 && !danceFloors[i].IsFree())
                {
                    grid.SetLitTile(Random.Range(0, grid.GetTileCount()));
                }
            }

            yield return new WaitForSeconds(secondsPerBeat);

            jobInformation.beats++;
            for (int i = 0; i < danceFloors.Length; i++)
            {
                if (GetPressedState(danceFloors[i]) != DiscoDanceFloorPressedState.TooEarly)
                {
                    jobInformation.hits++;
                    jobInformation.earnt += moneyPerHit;
                }
            }
            ServerSendJobInformation();
        }

        serverDanceCoroutine = null;
        ServerJobCompleted();
    }

    /// <summary>
    /// TooEarly when the player is not on the lit tile at the end of the beat.
    /// </summary>
    private DiscoDanceFloorPressedState GetPressedState(DiscoDanceFloorPlayer danceFloor)
    {
        PlayerCharacter playerCharacter = danceFloor.controllerInUse ? danceFloor.controllerInUse.GetPlayerCharacter() : null;
        if (!playerCharacter || !danceFloor.grid || danceFloor.grid.GetLitTile() < 0)
        {
            return DiscoDanceFloorPressedState.TooEarly;
        }
        if (danceFloor.grid.GetTileAt(playerCharacter.GetPlayerPosition()) != danceFloor.grid.GetLitTile())
        {
            return DiscoDanceFloorPressedState.TooEarly;
        }
        return DiscoDanceFloorPressedState.Perfect;
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (objective && objectiveString != null)
        {
            objective.SetJobObjective(objectiveString.GetLocalizedString(jobInformation.hits, jobInformation.beats, jobInformation.earnt), playerController);
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }
}
