/*
 * Forwards interactions on this object's ActionInteractBasic to the assigned SewerGrateScene,
 * which returns the player through the grate registered under grateIndex.
 */
using UnityEngine;

[RequireComponent(typeof(ActionInteractBasic))]
public class SewerGrateReturn : MonoBehaviour
{
    private void Awake()
    {
        GetComponent<ActionInteractBasic>().onInteract += ActionInteractBasic_onInteract;
    }

    private void ActionInteractBasic_onInteract(PlayerController controller)
    {
        if (grateScene)
        {
            grateScene.ExitSewer(grateIndex, controller);
        }
    }
    
    [SerializeField]
    private SewerGrateScene grateScene;
    [SerializeField]
    private byte grateIndex;
}
