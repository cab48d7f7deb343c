/*
 * Interaction entry point for a TransitionDoor on the same GameObject. If the player passes the
 * gate, the interaction forwards to the door's RequestEnter. Otherwise, if a refusal dialog is
 * set, it plays that dialog as a simple cutscene for the player.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class TransitionDoorActionInteract : ActionInteract
{
  [SerializeField] MissionDialogScriptableObject nonInteractableDialog;

  public HawkFuncBool<PlayerController> isInteractable = new();

  protected override void OnInteract(PlayerController playerController)
  {
    if (IsAllowedToEnter(playerController))
    {
      TransitionDoor door = GetComponent<TransitionDoor>();
      if (door)
      {
        door.RequestEnter(playerController);
      }
    }
    else if (nonInteractableDialog)
    {
      StartCoroutine(Dialog(playerController, nonInteractableDialog));
    }
  }


  IEnumerator Dialog(PlayerController controller, MissionDialogScriptableObject dialog)
  {
    WorldMissionManager worldMissionManager = UnitySingleton<WorldMissionManager>.Instance;
    yield return worldMissionManager.PlaySimpleCutscene(this, new List<PlayerController> { controller }, null, dialog);
  }

  /// <summary>
  /// Virtual so subclasses can add conditions on top of the isInteractable callbacks.
  /// </summary>
  protected virtual bool IsAllowedToEnter(PlayerController playerController)
  {
    return isInteractable.Invoke(playerController);
  }

  public override bool IsAvaliableToEnter(PlayerController playerController)
  {
    if (!base.IsAvaliableToEnter(playerController)) return false;

    if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController)) return false;

    // With a refusal dialog set, the interaction stays available even to blocked players, so they
    // can see the dialog.
    if (nonInteractableDialog)
    {
      return true;
    }

    // Uses isInteractable directly rather than the virtual IsAllowedToEnter, so conditions added
    // by a subclass do not hide the interaction.
    return isInteractable.Invoke(playerController);
  }
}
