/*
 * Contract for objects a player enters and exits by request, with server callbacks reporting
 * success, exit or failure, plus queries for availability, prompt text, key display and ordering.
 */
using UnityEngine;

public interface IActionEnterExitInteract
{
	void RequestEnter(PlayerController playerController);

	void RequestExit(PlayerController playerController);

	void ServerSuccessfullyEntered(PlayerController playerController);

	void ServerSuccessfullyExited(PlayerController playerController);

	void ServerFailedRequest(PlayerController playerController);

	GameObject GetGameObject();

	bool IsAvaliableToEnter(PlayerController playerController);

	string GetInteractString(PlayerController playerController);

	bool IsInteractKeyDisplayed(PlayerController playerController);

	int GetOrderID();
}
