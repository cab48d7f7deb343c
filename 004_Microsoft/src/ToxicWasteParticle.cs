/*
 * Particle effect that, when played on the server, tints each character found within the impact
 * radius green for a set number of seconds.
 */
using FMOD.Studio;
using HawkNetworking;
using System;
using UnityEngine;

public class ToxicWasteParticle : BaseParticle
{
    [SerializeField]
    private float impactRadius = 10.0f;

    [SerializeField]
    private float greenCharacterForSeconds = 5.0f;

    public override void Play(Action<EventInstance> onPrePlaySound = null)
    {
        base.Play(onPrePlaySound);
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            Collider[] colliders = Physics.OverlapSphere(transform.position, impactRadius);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                // Skips colliders on this object or on any of its ancestors, so a particle
                // parented to a character leaves that character untinted.
                if (!transform.IsChildOf(collider.transform))
                {
                    CharacterCustomize characterCustomize = collider.gameObject.GetComponentElseParent<CharacterCustomize>();
                    if (characterCustomize)
                    {
                        characterCustomize.SetCharacterColor(Color.green, true, greenCharacterForSeconds);
                    }
                }
            }
        }
    }
}
