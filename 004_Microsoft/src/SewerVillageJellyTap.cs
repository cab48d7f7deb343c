/*
 * Keeps a tap's interaction disabled until every assigned jelly blob has been cleared
 * (deactivated).
 */
using UnityEngine;

public class SewerVillageJellyTap : MonoBehaviour
{
    [SerializeField] private ActionInteract tapInteract;
    [SerializeField] private SewerVillageJellyBlob[] jellies;

    private void Start()
    {
        tapInteract.enabled = false;

        for (int i = 0; i < jellies.Length; i++)
        {
            if (jellies[i])
                jellies[i].onJellyCleared += OnCheck;
        }

        // Initial check covers jellies already inactive at Start. With no assigned jellies, the
        // tap is enabled at once.
        OnCheck();
    }

    private void OnCheck()
    {
        for (int i = 0; i < jellies.Length; i++)
        {
            if (jellies[i])
            {
                if (jellies[i].gameObject.activeInHierarchy)
                    return;
            }
        }

        if (tapInteract)
            tapInteract.enabled = true;
    }
}
