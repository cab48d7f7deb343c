/*
 * Starts a set of particle effects while local players are inside this object's trigger area and
 * stops them when the last one leaves. A WobblyPlayerCharacterTrigger on the same object reports
 * the first entry and the last exit, and network start subscribes to those events after first
 * checking for players who are already inside.
 */
using UnityEngine;
using System.Collections.Generic;

public class ParticleCharacterArea : HawkNetworking.HawkNetworkSubBehaviour
{
    [SerializeField]
    private BaseParticle[] particles;

    protected override void OnValidate()
    {
        base.OnValidate();
        // Adds the trigger component in the editor if it is missing, so network start finds it and
        // can hook its events.
        if (!GetComponent<WobblyPlayerCharacterTrigger>())
        {
            gameObject.AddComponent<WobblyPlayerCharacterTrigger>();
        }
    }

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        WobblyPlayerCharacterTrigger wobblyPlayerCharacterTrigger = GetComponent<WobblyPlayerCharacterTrigger>();
        if (wobblyPlayerCharacterTrigger)
        {
            List<PlayerCharacter> overlappingPlayerList = wobblyPlayerCharacterTrigger.GetOverlappingLocalPlayers();
            // Players who are already overlapping at network start never raise a first-entry
            // event, so the effects are started here using the first of them.
            if (overlappingPlayerList.Count > 0)
            {
                OnFirstLocalPlayerEnter(overlappingPlayerList[0]);
            }
            wobblyPlayerCharacterTrigger.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnter;
            wobblyPlayerCharacterTrigger.onLastLocalPlayerExit += OnLastLocalPlayerExit;
        }
    }

    private void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        if (particles != null)
        {
            for (int index = 0; index < particles.Length; ++index)
            {
                if (particles[index])
                {
                    particles[index].Play();
                }
            }
        }
    }

    private void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        if (particles != null)
        {
            for (int index = 0; index < particles.Length; ++index)
            {
                if (particles[index])
                {
                    particles[index].Stop();
                }
            }
        }
    }
}
