/*
 * Opens or closes one pipe on the server by playing openClip or closeClip on a legacy Animation.
 * bOpen makes repeat opens or closes return before replaying a clip.
 */
using HawkNetworking;
using UnityEngine;

public class SewerRaisingWaterFlipPipe : HawkNetworkBehaviour
{
    //Vars
    [SerializeField] private new Animation animation;
    /// <summary>
    /// Clips are played by name, so each must be in the Animation component's clip list.
    /// </summary>
    [SerializeField] private AnimationClip openClip;
    [SerializeField] private AnimationClip closeClip;
    private bool bOpen;

    public void ServerOpen()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (bOpen == true)
        {
            return;
        }
        bOpen = true;
        
        if (animation)
        {
            animation.Play(openClip.name);
        }
    }

    public void ServerClose()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (bOpen == false)
        {
            return;
        }
        bOpen = false;
        
        if (animation)
        {
            animation.Play(closeClip.name);
        }
    }
}
