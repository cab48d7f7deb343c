/*
 * Runs a small climbing game inside an arcade machine by switching between a main menu object and
 * a game object. The base class calls ArcadeAwake and OnStartGame, which leave the menu showing.
 * The menu calls PlayGame, which resets and restarts the water, replaces the player with a fresh
 * instance at the spawn point, and hands that instance to the camera and the world. The player
 * calls ReturnToMainMenu after drowning.
 */
using UnityEngine;

public class ArcadeMachinePlumbers : ArcadeMachineGame
{

    [SerializeField]
    private Transform playerSpawnPoint;

    [SerializeField]
    private PlumbersPlayer playerPrefab;

    [SerializeField]
    private PlumbersCamera plumbersCamera;

    [SerializeField]
    private PlumbersWorld plumbersWorld;

    [SerializeField]
    private PlumbersWater plumbersWater;

    [SerializeField]
    private PlumbersMainMenu plumbersMainMenu;

    [SerializeField]
    private PlumbersGame plumbersGame;

    private PlumbersPlayer plumbersPlayer;

    protected override void ArcadeAwake()
    {
        base.ArcadeAwake();

        // Init main menu
        if (plumbersMainMenu)
        {
            // The menu starts hidden; it is shown only when OnStartGame calls ReturnToMainMenu.
            plumbersMainMenu.gameObject.SetActive(false);
        }
    }

    protected override void OnStartGame()
    {
        ReturnToMainMenu();
    }

    public void PlayGame()
    {
        if (plumbersMainMenu)
        {
            plumbersMainMenu.gameObject.SetActive(false);
        }

        if (plumbersGame)
        {
            plumbersGame.gameObject.SetActive(true);
        }

        if (plumbersWater)
        {
            // Reset must come before start, because StartWaterGrowing does nothing while an
            // earlier growth coroutine is still stored.
            plumbersWater.ResetWater();
            plumbersWater.StartWaterGrowing();
        }

        // Spawn Player
        if (playerSpawnPoint)
        {
            if (plumbersPlayer)
            {
                // Destroying the previous player keeps a single player per round, and the camera
                // and world are then pointed at the new instance.
                Destroy(plumbersPlayer.gameObject);
            }

            plumbersPlayer = Instantiate(playerPrefab, playerSpawnPoint.position, playerSpawnPoint.rotation, transform);
            if (plumbersCamera)
            {
                plumbersCamera.SetTarget(plumbersPlayer.transform);
            }

            if (plumbersWorld) 
            {
                plumbersWorld.SetPlayerTransform(plumbersPlayer.transform);
            }
        }

    }

    public void ReturnToMainMenu()
    {
        if (plumbersMainMenu)
        {
            plumbersMainMenu.gameObject.SetActive(true);
        }

        if (plumbersGame)
        {
            plumbersGame.gameObject.SetActive(false);
        }
    }

    protected override void OnDestroyGame()
    {
    }

}
