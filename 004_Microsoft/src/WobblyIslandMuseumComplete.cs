/*
 * Plays the museum completion sequence for local players once the museum mission counts as
 * complete and the completion mission is not yet completed. The check runs when a local player
 * enters the trigger, when any museum reports completion, and once at network start if a local
 * player is already inside. A stored coroutine handle keeps the sequence from starting twice. It
 * waits for other cutscenes to end and plays an opening cutscene and the completion mission's UI
 * cutscene. It shows the finished museum during a closing cutscene with minimap and input hints
 * hidden, then restores everything and completes the museum mission.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WobblyIslandMuseumComplete : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Both strings are parsed as GUIDs when used; if either fails to parse, the sequence never
    /// starts.
    /// </summary>
    [SerializeField]
    [WorldMission]
    private string museumMissionGuidStr;
    [SerializeField]
    [WorldMission]
    private string museumCompletedGuidStr;
    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;
    [SerializeField]
    private WobblyPlayerCharacterTrigger cutsceneTrigger;
    [SerializeField]
    private MissionCommonComponentCutscene firstCutscene;
    [SerializeField]
    private MissionCommonComponentCutscene lastCutscene;
    [SerializeField]
    private string uiCutsceneKey = "Complete";
    [SerializeField]
    private MissionCommonVarSetter completedVarSetter;
    [SerializeField]
    private GameObject showCompletedMuseum;
    [SerializeField]
    private MusicWorldLocationController turnOffWorldMusic;
    [SerializeField]
    private MusicWorldLocationController museumMusic;

    /// <summary>
    /// Non-null while the sequence runs; it is cleared near the end, just before the museum mission
    /// is completed.
    /// </summary>
    private Coroutine cutsceneCoroutine;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        cutsceneTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;

        // well idk the dude prob already in there... who knows
        if (cutsceneTrigger.GetOverlappingLocalPlayers().Count > 0)
        {
            CheckCutscene();
        }
    }

    /// <summary>
    /// The static event is subscribed only while enabled, so a disabled object ignores museum
    /// completions.
    /// </summary>
    private void OnEnable()
    {
        WorldMissionMuseum.onMuseumCompleted += OnMuseumCompleted;
    }

    private void OnDisable()
    {
        WorldMissionMuseum.onMuseumCompleted -= OnMuseumCompleted;
    }

    private void OnMuseumCompleted(WorldMissionMuseum museum)
    {
        CheckCutscene();
    }

    private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        CheckCutscene();
    }

    private void CheckCutscene()
    {
        // A running sequence blocks new checks, so enters and completions during it do nothing.
        if (cutsceneCoroutine != null)
        {
            return;
        }

        // get players in radius
        List<PlayerController> localControllers = cutsceneRadius.GetPlayerControllers(true);
        if (localControllers.Count > 0)
        {
            // if museum is completed then we all good to play the cutscene
            if (System.Guid.TryParse(museumMissionGuidStr, out System.Guid guid))
            {
                // While the museum mission is active, completion means all its collections are
                // done; once it is no longer active, the manager's completed record is used
                // instead.
                WorldMissionMuseum museum = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(guid) as WorldMissionMuseum;
                bool bCompleted = false;
                if (museum)
                {
                    if (museum.HasCompletedAllCollections())
                    {
                        bCompleted = true;
                    }
                }
                else if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(guid))
                {
                    bCompleted = true;
                }

                if (!bCompleted)
                {
                    return;
                }

                // if it is not completed
                if (System.Guid.TryParse(museumCompletedGuidStr, out System.Guid completedGUID))
                {
                    // The players in the radius at this moment are the ones carried through the
                    // whole sequence.
                    if (!UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(completedGUID))
                    {
                        cutsceneCoroutine = StartCoroutine(Cutscene(localControllers));
                    }
                }
            }
        }
    }

    private IEnumerator Cutscene(List<PlayerController> localControllers)
    {
        WorldMissionMuseum museum = null;
        if (System.Guid.TryParse(museumMissionGuidStr, out System.Guid museumGUID))
        {
            museum = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(museumGUID) as WorldMissionMuseum;
            // Waits frame by frame while the museum mission itself is playing a cutscene; a museum
            // that is not active skips this wait.
            while (museum && museum.IsCurrentlyPlayingCutscene())
            {
                yield return null;
            }
        }

        // wait for player to not be in cutscene
        while (true)
        {
            // Yields before testing, so at least one frame passes even when no player is in a
            // cutscene; missing controllers are skipped.
            yield return null;

            bool bAllNotInCutscene = true;

            for (int i = 0; i < localControllers.Count; ++i)
            {
                if (localControllers[i])
                {
                    if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(localControllers[i]))
                    {
                        bAllNotInCutscene = false;

                        break;
                    }
                }
            }

            if (bAllNotInCutscene)
            {
                break;
            }
        }

        // first cutscene
        if (firstCutscene)
        {
            yield return firstCutscene.Cutscene(localControllers);
        }

        // The world music location changes after the opening cutscene and before the UI cutscene.
        UnitySingleton<MusicManager>.Instance.SetWorldLocation(turnOffWorldMusic);

        // ui cutscene
        if (System.Guid.TryParse(museumCompletedGuidStr, out System.Guid completedGUID))
        {
            WorldMission missionCompleted = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(completedGUID);
            if (missionCompleted)
            {
                WorldMissionUICutscene uiCutscene = missionCompleted.GetComponent<WorldMissionUICutscene>();
                if (uiCutscene)
                {
                    // The UI cutscene is bracketed by StartCutscene and EndCutscene with this
                    // component as owner. It plays only when the completion mission is active and
                    // has a WorldMissionUICutscene.
                    UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localControllers);

                    yield return uiCutscene.PlayCutscene(uiCutsceneKey);

                    UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localControllers);
                }
            }
        }

        if (showCompletedMuseum)
        {
            showCompletedMuseum.SetActive(true);
        }

        foreach (PlayerController playerController in localControllers)
        {
            if (playerController)
            {
                playerController.SetMinimapVisible(false);
                // The minimap is both hidden and disabled with this component as owner; the loop
                // after the closing cutscene releases the same claims and shows the input hints
                // again.
                playerController.SetMinimapDisabled(this, true);

                PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
                if (playerControllerInputHint)
                {
                    playerControllerInputHint.HideInputHints(this);
                }
            }
        }

        UnitySingleton<MusicManager>.Instance.SetWorldLocation(museumMusic);

        // last cutscene
        if (lastCutscene)
        {
            yield return lastCutscene.Cutscene(localControllers);
        }

        UnitySingleton<MusicManager>.Instance.RevertWorldLocation();

        foreach (PlayerController playerController in localControllers)
        {
            if (playerController)
            {
                playerController.SetMinimapVisible(true);
                playerController.SetMinimapDisabled(this, false);

                PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
                if (playerControllerInputHint)
                {
                    playerControllerInputHint.ShowInputHints(this);
                }
            }
        }

        if (showCompletedMuseum)
        {
            showCompletedMuseum.SetActive(false);
        }

        // Applied with true only after the view and music are restored.
        completedVarSetter.Apply(true);

        // The museum reference is the one fetched at the start of the sequence, so it is null if
        // the museum mission was not active then and nothing is completed.
        cutsceneCoroutine = null;
        if (museum)
        {
            museum.CompleteMission();
        }
    }
}
