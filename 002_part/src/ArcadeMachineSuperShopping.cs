/*
 * Hides the linked Super Shopping game object when the arcade machine wakes and shows it again
 * when a game starts; destroying the game does nothing here.
 */
using UnityEngine;

public class ArcadeMachineSuperShopping : ArcadeMachineGame
{
    [SerializeField] ArcadeMachineSuperShoppingGame game;

    protected override void ArcadeAwake()
    {
        base.ArcadeAwake();

        if (game)
        {
            game.gameObject.SetActive(false);
        }
    }

    protected override void OnDestroyGame()
    {
    }

    protected override void OnStartGame()
    {
        if (game)
        {
            game.gameObject.SetActive(true);
        }
    }
}
