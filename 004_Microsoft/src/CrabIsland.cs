/*
 * Raises an anchored island once its bundle button system is completed. The server listens for
 * completion and broadcasts a raise to all peers. Each peer shows the hidden renderers, plays a
 * sound and shakes its local cameras. It then moves the anchor to height 0 over the camera shake's
 * duration: the server moves the rigidbody in physics steps, and clients move the transform per
 * frame.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class CrabIsland : HawkNetworkBehaviour {
    [SerializeField] private Transform anchorTransform;
    [SerializeField] private BundleButtonSystem buttonSystem;
    [SerializeField] private Renderer[] showRenderersOnUnlock;
    [SerializeField] private CameraShakeSettings cameraShake;
    [SerializeField][FMODUnity.EventRef] private string risingSoundOneShot;

    private byte RPC_CLIENT_RAISE;
    private bool bRaised;

    protected override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_RAISE = networkObject.RegisterRPC(ClientRaise);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);

        // Renderers stay hidden until the raise happens.
        for(int i = 0; i < showRenderersOnUnlock.Length; i++) {
            if(showRenderersOnUnlock[i]) {
                showRenderersOnUnlock[i].enabled = false;
            }
        }

        // Only the server subscribes, so only it can start the raise.
        if (networkObject.IsServer() && buttonSystem) {
            buttonSystem.onSystemComplete += OnSystemComplete;
        }
    }

    private void OnSystemComplete(BundleButtonSystem buttonSystem) {
        networkObject.SendRPC(RPC_CLIENT_RAISE, true, RPCRecievers.All);
    }

    private void ClientRaise(HawkNetReader reader, HawkRPCInfo info) {
        // Guards against a repeated raise RPC starting a second coroutine.
        if (bRaised) { return; }
        bRaised = true;
        StartCoroutine(Raise());
    }

    private IEnumerator Raise() {
        if (!anchorTransform) { yield break; }

        for (int i = 0; i < showRenderersOnUnlock.Length; i++) {
            if (showRenderersOnUnlock[i]) {
                showRenderersOnUnlock[i].enabled = true;
            }
        }

        Vector3 startPosition = anchorTransform.position;
        var anchorRigidbody = anchorTransform.GetComponent<Rigidbody>();
        if (!anchorRigidbody) {
            Debug.LogError("Anchor doesn't have rigidbody");
            yield break;
        }

        Vector3 endPosition = startPosition;
        // Only height changes: x and z keep their start values, and the target y is world 0.
        endPosition.y = 0.0f;
        float startTime = Time.time;
        float t = 0.0f;

        if(!string.IsNullOrEmpty(risingSoundOneShot)) {
            FMODUnity.RuntimeManager.PlayOneShot(risingSoundOneShot);
        }

        var localControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();
        for(int i = 0; i < localControllers.Count; i++) {
            if(localControllers[i]) {
                localControllers[i].ShakeCamera(cameraShake);
            }
        }

        // t is the elapsed fraction of the shake duration. With a duration of 4, t is 0.5 after 2
        // seconds, putting the anchor halfway. Vector3.Lerp clamps t, so the last step lands on
        // the end position.
        while (t <= 1.0f) {
            if (networkObject.IsServer()) {
                yield return new WaitForFixedUpdate();
                t = (Time.fixedTime - startTime) / cameraShake.duration;

                anchorRigidbody.MovePosition(Vector3.Lerp(startPosition, endPosition, t));
            } else {
                yield return null;
                t = (Time.time - startTime) / cameraShake.duration;
                anchorTransform.position = Vector3.Lerp(startPosition, endPosition, t);
            }
        }
    }


}
