/*
 * Drives an animator's Position integer with the race place of the local player, or of the player
 * they are spectating. Each frame it finds how far the tracked racer's last position lies along
 * the position line. It then counts the rivals who have finished or are further along, and that
 * count is the zero-based place. Once the tracked racer has finished, Update returns early, so the
 * animator keeps its last value.
 */
using System.Collections.Generic;
using ModWobblyLife;
using UnityEngine;

public class UIPlayerBasedWobbleRunGameplayPosition : UIPlayerBasedElement
{
    [SerializeField]
    private Animator animator;

    /// <summary>
    /// Parameter hash computed once and shared by all instances.
    /// </summary>
    private static int Animator_Position = Animator.StringToHash("Position");

    private List<ModPlayerController> controllersCache = new List<ModPlayerController>();

    private int lastPositionIndex = 0;

    private WobbleRunPositionLineSystem positionLineSystem;

    protected override void Awake()
    {
        base.Awake();

        // Without the line system there is nothing to measure against, so this component's Update
        // is switched off.
        positionLineSystem = UnitySingleton<WobbleRunPositionLineSystem>.Instance;
        if (!positionLineSystem)
        {
            enabled = false;
        }
    }

    private void Update()
    {
        PlayerController playerController = GetPlayerController();
        if (!playerController)
        {
            return;
        }

        PlayerControllerSpectate controllerSpectate = playerController.GetPlayerControllerSpectate();
        if (controllerSpectate)
        {
            PlayerController targetPlayerController = controllerSpectate.GetSpectatingPlayer();
            if (targetPlayerController)
            {
                // Spectators are ranked as the player they are watching, so they see that player's
                // place.
                playerController = targetPlayerController;
            }
        }

        WobbleRunPlayerController wobbleRacePlayerController = playerController.GetModPlayerController() as WobbleRunPlayerController;
        if (!wobbleRacePlayerController)
        {
            return;
        }

        if (wobbleRacePlayerController.HasCompletedRace())
        {
            return;
        }

        // This assumes the controller is a WobbleRunPlayerController. A non-race controller
        // returns before this point.
        Vector3 lastLinePosition = wobbleRacePlayerController.GetLastPosition();
        float percentageThroughLine = positionLineSystem.GetPercentageThroughLine(lastLinePosition);

        ModInstance.Instance.GetModPlayerControllers(controllersCache);
        // Rebuilt from zero each frame. With four racers, one of them finished and one further
        // along than the tracked racer, the index ends at 2, which is third place.
        lastPositionIndex = 0;
        foreach (WobbleRunPlayerController networkPlayerController in controllersCache)
        {
            if (networkPlayerController)
            {
                if (networkPlayerController == wobbleRacePlayerController)
                {
                    // Skipped so the racer is not counted against itself.
                    continue;
                }

                if (networkPlayerController.HasCompletedRace())
                {
                    lastPositionIndex++;
                    continue;
                }

                Vector3 Networklocation = networkPlayerController.GetLastPosition();
                // A tie does not raise the index, because the comparison is strictly greater.
                float otherPercentageThroughLine = positionLineSystem.GetPercentageThroughLine(Networklocation);
                if (otherPercentageThroughLine > percentageThroughLine)
                {
                    lastPositionIndex++;
                }
            }
        }

        if (animator)
        {
            animator.SetInteger(Animator_Position, lastPositionIndex);
        }
    }
}
