/*
 * Hides its own GameObject once the assigned ore reports that it was destroyed.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleCavePondHideWhenOreIsDestroyed : MonoBehaviour
{
    [SerializeField]
    private MineBreakableOre ore;

    private void Start()
    {
        if(this.ore)
        {
            this.ore.onDestroy.AddCallback(this.OnOreDestroyed);
        }    
    }

    private void OnOreDestroyed(HawkNetworking.HawkNetworkBehaviour ore)
    {
        // Skips the work if this component or its object was already destroyed when the callback
        // arrives.
        if(this && this.gameObject)
        {
            this.gameObject.SetActive(false);
        }
    }
}
