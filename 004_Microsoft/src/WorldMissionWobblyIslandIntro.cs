/*
 * Runs a one-off intro mission. Starting it stops local player characters from spawning, and
 * controllers whose network object is the server are moved to playerTransform. A coroutine then
 * turns off every gameplay camera, waits for the loading screen to close, plays the cutscene,
 * turns the cameras back on and completes the mission. Completion turns spawning back on for all
 * local controllers. The assignment handler applies the same flag to controllers assigned later.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class WorldMissionWobblyIslandIntro : WorldMission
{
    [SerializeField]
    private AssetReference cutsceneReference;

    [SerializeField]
    private Transform playerTransform;

    /// <summary>
    /// False from mission start until completion, and false before start too.
    /// </summary>
    private bool bAllowCharacterSpawn;

    /// <summary>
    /// Non-null while the cutscene runs, so a repeated start cannot launch a second one.
    /// </summary>
    private Coroutine cutsceneCoroutine;

    protected override void OnEnable()
    {
        base.OnEnable();
        GameInstance.onAssignedPlayerController += OnAssignedPlayerController;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        GameInstance.onAssignedPlayerController -= OnAssignedPlayerController;
    }

    private void OnAssignedPlayerController(PlayerController playerController)
    {
        // Only the local controller is told; remote ones are skipped.
        if (playerController.IsLocal())
        {
            playerController.ClientSetAllowedPlayerCharacter(bAllowCharacterSpawn);
        }
    }

    protected override void OnStartMission()
    {
        base.OnStartMission();

        bAllowCharacterSpawn = false;

        UnitySingleton<GameInstance>.Instance.IterateLocalPlayerControllers(x =>
        {
            x.ClientSetAllowedPlayerCharacter(bAllowCharacterSpawn);

            if (!x.networkObject.IsServer())
            {
                return;
            }

            x.SetPlayerTransform(playerTransform);
        });

        if (cutsceneCoroutine == null)
        { cutsceneCoroutine = StartCoroutine(PlayCutscene_Enumerator()); }
    }

    private IEnumerator PlayCutscene_Enumerator()
    {
        //Disabling all gameplay cameras for the cutscene
        UnitySingleton<GameplayCameraManager>.Instance.IterateAllGameplayCameras(x => { x.enabled = false; });

        // Waiting here keeps the cutscene from starting behind the loading screen.
        yield return new WaitUntil(() => !UnitySingleton<UILoadingCanvas>.Instance.IsShowingLoading());

        //Wait till our cutscene is done
        yield return UnitySingleton<UIMissionCanvas>.Instance.PlayCutscene(cutsceneReference, null);

        // Reenable our gameplay cameras after our cutscene
        UnitySingleton<GameplayCameraManager>.Instance.IterateAllGameplayCameras(x => { x.enabled = true; });

        // End our mission out
        CompleteMission(false);

        // Cleared last, after completion, so a later start can run the cutscene again.
        cutsceneCoroutine = null;
    }

    protected override void OnCompleteMission(bool bPreviousCompleted = false)
    {
        base.OnCompleteMission(bPreviousCompleted);

        bAllowCharacterSpawn = true;

        //Respawning our characters after our intro mission
        UnitySingleton<GameInstance>.Instance.IterateLocalPlayerControllers(x =>
        {
            x.ClientSetAllowedPlayerCharacter(bAllowCharacterSpawn);
        });
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }

    public override WorldMissionSaveData GetSaveData()
    {
        // Returns null, so this mission has no save record.
        return null;
    }
}
