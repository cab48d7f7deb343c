/*
 * Watches a set of jelly blobs and, once none of the assigned ones is active, calls
 * door.Set(false) and plays the completed clip.
 */
using HawkNetworking;
using UnityEngine;

public class SewerVillageJellyBridgeMachine : HawkNetworkBehaviour
{
    [SerializeField] private Animation animation;
    [SerializeField] private AnimationClip completedClip;
    [SerializeField] private SewerVillageJellyBlob[] jellies;
    [SerializeField] private AutomaticDoor door;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // A single delegate instance is made and added to each jelly's event.
        System.Action check = Check;

        for (int i = 0; i < jellies.Length; i++)
        {
            if (jellies[i])
                jellies[i].onJellyCleared += check;
        }

        // Checked once at start too, so jellies cleared before this point still complete it. An
        // empty or all-null array completes at once.
        Check();
    }

    private void Check()
    {
        for (int i = 0; i < jellies.Length; i++)
        {
            if (jellies[i])
            {
                // Any assigned jelly still active blocks completion; null entries are ignored.
                if (jellies[i].gameObject.activeInHierarchy)
                    return;
            }
        }

        if (door)
            door.Set(false);

        animation.Play(completedClip.name);
    }
}
