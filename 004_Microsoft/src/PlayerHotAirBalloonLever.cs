/*
 * Picks the hot air balloon's driver from the characters holding this lever. Each character's
 * hands are counted, and only its first grab and last release change anything. On the first grab
 * the controller's camera focus is set and the controller joins a list in grab order. The first
 * entry in that list is passed to SetBalloonDriver. On the last release the controller leaves the
 * list, and the next one, or null if none remain, becomes the driver.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Special component for handling hot air balloon lifting logic
/// </summary>
public class PlayerHotAirBalloonLever : GrabInteract
{
    #region Serialized Fields

    /// <summary>
    /// Camera focus for player when sitting
    /// </summary>
    [SerializeField]
    private CameraFocus focusCamera;

    #endregion

    #region Private Fields

    /// <summary>
    /// Counts the hands each character has on the lever; two hands give 2, and the character keeps
    /// driving until both are released.
    /// </summary>
    private Dictionary<PlayerCharacter, int> playerGrabs = new Dictionary<PlayerCharacter, int>();
    private List<PlayerController> controllersDriving = new List<PlayerController>();
    private PlayerHotAirBalloon airBalloon;

    #endregion

    #region Initialization

    private void Awake()
    {
        airBalloon = GetComponentInParent<PlayerHotAirBalloon>();
    }

    #endregion

    #region Main Methods

    protected void OnPlayerCharacterGrab(PlayerCharacter playerCharacter)
    {
        PlayerController controller = playerCharacter.GetPlayerController();
        
        if (controller && focusCamera)
        {
            controller.SetOwnerCameraFocus(focusCamera);
        }

        // Destroyed controllers are purged first; if any were removed, the head of the list may
        // have changed, so the driver is reassigned even when more than one remains.
        bool droppedStale = controllersDriving.RemoveAll(x => !x) > 0;
        controllersDriving.Add(controller);

        if (controllersDriving.Count == 1 || droppedStale)
        {
            airBalloon.SetBalloonDriver(controllersDriving[0]);
        }
    }

    protected void OnPlayerCharacterRelease(PlayerCharacter playerCharacter)
    {
        PlayerController controller = playerCharacter.GetPlayerController();
        if (controller)
        {
            controller.SetOwnerCameraFocus(playerCharacter.GetCameraFocus());
        }

        // A null driver makes SetBalloonDriver turn the engine off on the server.
        controllersDriving.Remove(controller);
        controllersDriving.RemoveAll(x => !x);

        if (controllersDriving.Count > 0)
        {
            airBalloon.SetBalloonDriver(controllersDriving[0]);
        }
        else
        {
            airBalloon.SetBalloonDriver(null);
        }
    }

    #endregion

    #region Interact Events

    public override void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnPlayerArmGrab(character, handJoint);

        // Destory this dynamic object so it can be recreated with player initial focus camera
        WorldDynamicObject worldDynamicObject = GetComponentInParent<WorldDynamicObject>();
        // An original object is replaced and the hand forced off, so this grab is never counted.
        if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
        {
            worldDynamicObject.ForceReplacement();
            handJoint.ForceUngrab();
            return;
        }

        if (playerGrabs.TryGetValue(character, out int prevGrab))
        {
            playerGrabs[character]++;
        }
        else
        {
            playerGrabs.Add(character, 1);
            OnPlayerCharacterGrab(character);
        }
    }

    public override void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnPlayerArmRelease(character, handJoint);

        if (playerGrabs.TryGetValue(character, out int prevGrab))
        {
            playerGrabs[character]--;

            // At zero the entry is removed, so a later grab counts as this character's first grab
            // again.
            if (playerGrabs[character] <= 0)
            {
                playerGrabs.Remove(character);
                OnPlayerCharacterRelease(character);
            }
        }
    }

    #endregion
}
