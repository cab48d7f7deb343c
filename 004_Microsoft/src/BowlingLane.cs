/*
 * Resets the pins of a bowling lane when its touch button is pressed, on the server only. The old
 * pins are destroyed and a new pin prefab is spawned at the start transform. PinsSetup then
 * carries the pins to the end transform together with the pin holder, hands the pins back to
 * physics, returns the holder and turns the button on again. bSpawningPins covers the asynchronous
 * spawn and pinSetupCoroutine covers the carrying, and either one blocks a new reset. The
 * replacing sound goes to all peers.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class BowlingLane : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_PLAY_PIN_REPLACING_SOUND;

    [SerializeField]
    private string pinReplacingSoundOneShot = "event:/Objects/Objects_Bowling_PinReplacing";
    [SerializeField]
    private AssetReference bowlingPinsPrefab;
    [SerializeField]
    private Transform bowlingPinsStartTransform;
    [SerializeField]
    private Transform bowlingPinsEndTransform;
    [SerializeField]
    private TouchButtonSet touchButton;
    [SerializeField]
    private HawkTransformSync pinHolder;
    private HawkNetworkBehaviour pinsInstance;
    private bool bSpawningPins;
    private Coroutine pinSetupCoroutine;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_PIN_REPLACING_SOUND = networkObject.RegisterRPC(ClientPlayPinReplacingSound);
    }
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        touchButton.onButtonPressed.AddListener(ServerResetPins);
    }
    private void ServerResetPins()
    {
        // Ignores clients, and presses made during a spawn or a running setup.
        if(networkObject == null || !networkObject.IsServer() || pinSetupCoroutine != null) { return; }
        if (bSpawningPins) return;
        if (touchButton)
        {
            // Turns the button off for the whole reset; PinsSetup turns it back on at the end.
            touchButton.SetOn(false, true, true);
        }
        bSpawningPins = true;
        if (pinsInstance)
        {
            pinsInstance.networkObject.Destroy();
        }
        if(pinSetupCoroutine != null)
        {
            StopCoroutine(pinSetupCoroutine);
        }
        NetworkPrefab.SpawnNetworkPrefab(bowlingPinsPrefab, x =>
        {
            // If the lane was destroyed before the spawn completed, the new pins are destroyed
            // instead of being set up.
            if (this)
            {
                bSpawningPins = false;
                pinsInstance = x;
                if (x)
                {
                    pinSetupCoroutine = StartCoroutine(PinsSetup(x));
                }
            }
            else
            {
                x.networkObject.Destroy();
            }
        }, bowlingPinsStartTransform.position, bowlingPinsStartTransform.rotation);
    }
    private IEnumerator PinsSetup(HawkNetworkBehaviour pinsInstance)
    {
        networkObject.SendRPC(RPC_CLIENT_PLAY_PIN_REPLACING_SOUND, RPCRecievers.All);
        HawkTransformSync transformSync = pinsInstance.GetComponent<HawkTransformSync>();
        if (transformSync)
        {
            transformSync.enabled = true;
        }
        if(pinHolder)
        {
            pinHolder.enabled = true;
        }
        // The pins are made kinematic so they ride with the moving root instead of falling.
        Rigidbody[] rigidbodies=pinsInstance.GetComponentsInChildren<Rigidbody>();
        for(int i=0; i<rigidbodies.Length; ++i)
        {
            Rigidbody rigidbody=rigidbodies[i];
            if(rigidbody)
            {
                rigidbody.isKinematic = true;
            }
        }
        WaitForFixedUpdate wait = new WaitForFixedUpdate();
        float fixedSpeed = 2;
        // Travel time from the distance at 2 units per second; a 4 unit lane takes 2 seconds each
        // way.
        float duration = (pinsInstance.transform.position - bowlingPinsEndTransform.position).magnitude/fixedSpeed;
        // A temporary kinematic Rigidbody on the root is moved with MovePosition and removed after
        // the return trip.
        Rigidbody rb = pinsInstance.gameObject.GetOrAddComponent<Rigidbody>();
        rb.isKinematic=true;
        float time=Time.fixedTime;
        float lerp = 0;
        // Runs until lerp passes 1; Vector3.Lerp clamps its factor, so the last step lands exactly
        // on the end position.
        while(lerp<=1)
        {
            yield return wait;
            lerp = (Time.time - time) / duration;
            Vector3 position = Vector3.Lerp(bowlingPinsStartTransform.position, bowlingPinsEndTransform.position, lerp);
            rb.MovePosition(position);
            pinHolder.transform.position = position;
        }
        // Once the pins reach the end they respond to physics again, and the transform sync is
        // switched off.
        for(int i=0; i<rigidbodies.Length; ++i)
        {
            Rigidbody rigidbody=rigidbodies[i];
            if(rigidbody)
            {
                rigidbody.isKinematic = false;
            }
        }
        if (transformSync)
        {
            transformSync.enabled = false;
        }
        time = Time.fixedTime;
        lerp = 0;
        // The second pass moves only the pin holder back to the start over the same duration and
        // leaves the pins where they are.
        while (lerp <= 1)
        {
            yield return wait;
            lerp = (Time.time - time) / duration;
            Vector3 position = Vector3.Lerp(bowlingPinsEndTransform.position, bowlingPinsStartTransform.position, lerp);
            pinHolder.transform.position = position;
        }
        
        if (rb)
        {
            Destroy(rb);
        }
        if (pinHolder)
        {
            pinHolder.enabled = false;
        }
        if (touchButton)
        {
            touchButton.SetOn(true, true, true);
        }
        // Clearing this lets the next reset through.
        pinSetupCoroutine = null;
    }
    private void ClientPlayPinReplacingSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if(!string.IsNullOrEmpty(pinReplacingSoundOneShot))
        {
            // Attached to the pin holder so the sound follows it as it moves.
            RuntimeManager.PlayOneShotAttached(pinReplacingSoundOneShot, pinHolder.gameObject);
        }
    }
}
