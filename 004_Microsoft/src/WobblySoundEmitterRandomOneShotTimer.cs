/*
 * While any player is inside this trigger, a server coroutine waits a random interval between
 * minPlayTime and maxPlayTime seconds. It then broadcasts the index of a random sound from the
 * list, with probability chanceToPlay. Each client plays that sound at this object's position only
 * if one of its local players is inside the trigger. When the last player leaves, the coroutine
 * stops, so the next entry starts a fresh wait.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using Random = UnityEngine.Random;

public class WobblySoundEmitterRandomOneShotTimer : WobblyPlayerCharacterTrigger
{
    private byte RPC_CLIENT_PLAY;

    [SerializeField] private float minPlayTime = 18;
    [SerializeField] private float maxPlayTime = 28;
    [SerializeField][Range(0, 1)] private float chanceToPlay = 0.75f;

    [SerializeField][EventRef] private string[] sounds;

    private Coroutine serverCoroutine;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY = networkObject.RegisterRPC(ClientPlay);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
    }

    protected override void OnServerFirstPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnServerFirstPlayerEnter(playerCharacter);
        
        // The null check keeps a second first-enter from starting a duplicate timer.
        if (serverCoroutine == null)
            serverCoroutine = StartCoroutine(ServerUpdate());
    }

    protected override void OnServerLastPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnServerLastPlayerExit(playerCharacter);
        
        if (serverCoroutine != null)
        {
            StopCoroutine(serverCoroutine);
            serverCoroutine = null;
        }
    }

    private IEnumerator ServerUpdate()
    {
        // With the defaults, each wait is drawn from 18 to 28 seconds and measured from the
        // previous due tick, whether or not a sound played then.
        float nextPlayTime = Random.Range(minPlayTime, maxPlayTime);
        float previousTime = Time.time;

        while (true)
        {
            yield return null;

            if (Time.time - previousTime >= nextPlayTime)
            {
                nextPlayTime = Random.Range(minPlayTime, maxPlayTime);
                previousTime = Time.time;

                // Random.value lies between 0 and 1, so the default 0.75 lets about three in four
                // due ticks play.
                if (Random.value <= chanceToPlay)
                {
                    if (chanceToPlay >= 0.0f)
                    {
                        if (sounds.Length > 0)
                        {
                            byte soundIndex = (byte)Random.Range(0, sounds.Length);
                            networkObject.SendRPC(RPC_CLIENT_PLAY, RPCRecievers.All, soundIndex);
                        }
                    }
                }
            }
        }
    }

    private void ClientPlay(HawkNetReader reader, HawkRPCInfo info)
    {
        if (ContainsLocalPlayers())
        {
            // Only clients with local players inside read the byte; others ignore the message.
            byte soundIndex = reader.ReadByte();
            if (sounds != null && sounds.Length > soundIndex)
                RuntimeManager.PlayOneShot(sounds[soundIndex], transform.position);
        }
    }
}
