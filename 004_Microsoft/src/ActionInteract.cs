/*
 * Handles a one-shot interaction that never keeps a player inside. RequestEnter raises onInteract,
 * runs the subclass's OnInteract, and then always reports a failed request to the player's
 * interactor. Successful enter and exit reports end in the same call, and RequestExit does
 * nothing. The prompt text is fetched from localization on first use and cached.
 */
using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.Localization.Settings;

public abstract class ActionInteract : MonoBehaviour, IActionEnterExitInteract
{
    private string interactString;

    public event Action<PlayerController> onInteract;

    public GameObject GetGameObject() {
        return gameObject;    
    }

    public virtual bool IsAvaliableToEnter(PlayerController playerController) {
        return true;
    }


    protected abstract void OnInteract(PlayerController playerController);

    public void RequestEnter(PlayerController playerController)
    {
        onInteract?.Invoke(playerController);

        OnInteract(playerController);
        // Sent even after a successful interaction, so the interactor always treats the request as
        // finished.
        ServerFailedRequest(playerController);
    }

    public void RequestExit(PlayerController playerController)
    {

    }

    public void ServerFailedRequest(PlayerController playerController)
    {
        PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
        if (playerControllerInteractor)
        {
            playerControllerInteractor.OnFailedActionRequest(this);
        }
    }

    public void ServerSuccessfullyEntered(PlayerController playerController)
    {
        ServerFailedRequest(playerController);
    }

    public void ServerSuccessfullyExited(PlayerController playerController)
    {
        ServerFailedRequest(playerController);
    }

    public virtual string GetInteractString(PlayerController playerController)
    {
        if(string.IsNullOrEmpty(interactString)) {
            // Looked up again only while the cached string is null or empty, from the "Gameplay"
            // table with key "UI_Action_Interact".
            interactString = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Action_Interact");
        }
        return interactString;
    }

    public virtual bool IsInteractKeyDisplayed(PlayerController playerController)
    {
        return true;
    }

    public virtual int GetOrderID()
    {
        return 0;
    }
}
