/*
 * Plays FMOD one-shot sounds attached to the mine cart, so each sound follows the cart. Awake
 * hooks into the network start and RPC callbacks of the nearest network behaviour on this object
 * or its parents, and NetworkStart stores the network object. PlaySound chooses between two event
 * paths, coming in empty and leaving full, by enum value. It plays nothing if no cart is assigned.
 */
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class MineTrack : MonoBehaviour
{
    /// <summary>
    /// Backed by a byte, so a value stays one byte wide.
    /// </summary>
    enum MineTrackOneShot : byte
    {
        CommingInEmptySound,
        LeavingFullOfGems,
    }


    [SerializeField]
    private GameObject mineCart;

    [SerializeField]
    [EventRef]
    private string commingInEmptySound = "event:/Objects/Mine/Objects_MineCart_Machine_ComingInEmpty";

    [SerializeField]
    [EventRef]
    private string leavingFullOfGems = "event:/Objects/Mine/Objects_MineCart_Machine_LeavingFullOfGems";

    HawkNetworking.HawkNetworkObject networkObject;

    void Awake()
    {
        // GetComponentInParent also checks this object itself. If nothing is found, no callbacks
        // are hooked and networkObject stays null.
        var networkBehaviour = GetComponentInParent<HawkNetworking.HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }
    }
    void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {

    }
    void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;

    }
    
    void PlaySound(MineTrackOneShot mineTrackOneShot)
    {
        if (!mineCart)
            return;

        switch (mineTrackOneShot)
        {
            case MineTrackOneShot.CommingInEmptySound:
                RuntimeManager.PlayOneShotAttached(commingInEmptySound, mineCart);
                break;
            case MineTrackOneShot.LeavingFullOfGems:
                RuntimeManager.PlayOneShotAttached(leavingFullOfGems, mineCart);
                break;
        }
    }
}
