/*
 * Runs a networked paint tube. Standing on the button tints the tube's particle systems with its
 * color and sets the animator's bDown flag, and stepping off clears the flag. The animation calls
 * AnimationEvent_PaintOut, which raises onPaintOut with the tube's color, and the paint holder
 * subscribes to it on the server.
 */
using System;
using UnityEngine;

public class ArtStudioPaintTube : HawkNetworking.HawkNetworkBehaviour
{
    /// <summary>
    /// Raised with the tube's color each time the animation event fires; nothing happens if there
    /// are no subscribers.
    /// </summary>
    public Action<ColorScriptableObject> onPaintOut;

    [SerializeField]
    private PlayerStandButton standButton;
    [SerializeField]
    private Animator animator;
    [SerializeField]
    private ColorScriptableObject color;

    [SerializeField]
    private ParticleSystem[] particleSystems;

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        standButton.onButtonPressed += OnButtonPressed;
        standButton.onButtonUnpressed += OnButtonUnpressed;
    }

    public void AnimationEvent_PaintOut()
    {
        onPaintOut?.Invoke(color);
    }

    private void OnButtonPressed(PlayerStandButton button, PlayerCharacter playerCharacter)
    {
        if(particleSystems != null && color != null)
        {
            foreach(ParticleSystem ps in particleSystems)
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = color.GetColor();
            }
        }

        if(animator)
        {
            animator.SetBool("bDown", true);
        }
    }

    private void OnButtonUnpressed(PlayerStandButton button, PlayerCharacter playerCharacter)
    {
        if (animator)
        {
            animator.SetBool("bDown", false);
        }
    }


}
