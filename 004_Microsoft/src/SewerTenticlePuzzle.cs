/*
 * Puzzle gate for the SewerTenticle on the same object. Before it is defeated, its callback
 * refuses every hide. Once the tentacle grabs an object made from one of acceptedPrefabs, it
 * refuses every show and allows hides. Nothing resets bDefeated.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class SewerTenticlePuzzle : HawkNetworkSubBehaviour
{
    [SerializeField] private AssetReference[] acceptedPrefabs;

    private bool bDefeated;
    private SewerTenticle sewerTenticle;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Needs a SewerTenticle on this object, and must hook it up before the server's first show
        // attempt to gate it.
        sewerTenticle = GetComponent<SewerTenticle>();
        sewerTenticle.isServerAllowedToHide.AddCallback(IsServerAllowedToHide);
        sewerTenticle.isServerAllowedToShow.AddCallback(OsServerAllowedToShow);
        sewerTenticle.onServerGrabbedObject += OnServerGrabbedObject;
    }

    private void OnServerGrabbedObject(HawkNetworkBehaviour networkBehaviour)
    {
        if (!networkBehaviour)
            return;

        for (int i = 0; i < acceptedPrefabs.Length; i++)
        {
            // An asset id match on any accepted prefab defeats the tentacle; any other grabbed
            // object leaves it as it was.
            if (acceptedPrefabs[i].AssetGUID == networkBehaviour.GetAssetIdRaw())
            {
                bDefeated = true;
                return;
            }
        }
    }

    private bool OsServerAllowedToShow()
    {
        return !bDefeated;
    }

    private bool IsServerAllowedToHide()
    {
        return bDefeated;
    }
}
