/*
 * Runs a bath that fills or drains when used. An interaction asks the server to toggle the state.
 * The server broadcasts the new fill flag as a buffered RPC, so every peer, late joiners included,
 * runs the same animation on the water. Filling and draining are coroutines that move currentFill
 * and the water's scale toward 1 or 0. Each starts from the current level, so toggling halfway
 * reverses smoothly. Draining plays an FMOD loop while the water runs out, and a one-shot sound
 * when it ends.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Bath : HawkNetworkBehaviour {

    private byte RPC_SERVER_INTERACT;
    private byte RPC_CLIENT_SET_FILL;

    [SerializeField]
    private Transform waterTransform;
    [SerializeField]
    private BaseParticle[] tapParticles;
    [SerializeField]
    private ActionInteractBasic interactBasic;

    /// <summary>
    /// When true only the Y scale follows the fill level. Otherwise all three axes are set to it.
    /// </summary>
    [SerializeField]
    private bool bOnlyScaleY = true;
    /// <summary>
    /// The state last received through ClientSetFill. ServerInteract sends its inverse.
    /// </summary>
    private bool bFill = false;

    /// <summary>
    /// The fill or drain coroutine that is running, or null. There is at most one, because
    /// ClientSetFill stops the old one before starting another.
    /// </summary>
    private Coroutine updateCoroutine;

    [SerializeField, FMODUnity.EventRef]
    private string emptyOneshot;
    [SerializeField, FMODUnity.EventRef]
    private string emptyLoop;
    [SerializeField]
    private Transform emptySoundTransform;

    /// <summary>
    /// Goes from 0 (empty) to 1 (full), and is also written straight into the water's scale.
    /// </summary>
    private float currentFill;
    private FMOD.Studio.EventInstance emptyInstance;

    protected override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);

        this.RPC_SERVER_INTERACT = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ServerInteract));
        // Registered with the Server validate mask, unlike the interact RPC.
        this.RPC_CLIENT_SET_FILL = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetFill), RPCValidateMask.Server);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);

        this.interactBasic.onInteract += this.OnInteract;

        // The water starts hidden. FillBath shows it at the current level the first time it fills.
        this.waterTransform.gameObject.SetActive(false);
    }

    private void OnInteract(PlayerController controller) {
        if(this.networkObject != null) {
            this.networkObject.SendRPC(this.RPC_SERVER_INTERACT, RPCRecievers.Server, new object[] { });
        }
    }

    protected override void OnDestroy() {
        base.OnDestroy();

        // Stops the drain loop at once, so it doesn't keep playing after the bath is gone.
        if(this.emptyInstance.isValid()) {
            this.emptyInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            this.emptyInstance.release();
        }
    }

    private IEnumerator FillBath() {
        float startFill = this.currentFill;

        if(this.emptyInstance.isValid()) {
            // A fill that interrupts a drain fades out the drain loop and clears the handle, so
            // EmptyBath can create a new instance later.
            this.emptyInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            this.emptyInstance.release();
            this.emptyInstance.clearHandle();
        }

        float time = Time.time;
        float t;
        // The time left scales with the space still unfilled: 10 s from empty, 6 s from 0.4, and 0
        // when already full, which skips the animation.
        float duratiom = (1f - this.currentFill) * 10f;

        if(duratiom > 0f) {
            if(this.tapParticles != null) {
                foreach(var particle in this.tapParticles) {
                    particle.Play();
                }
            }

            // Sets the scale to the current level before showing the water, so it doesn't appear
            // for a frame at its old or editor scale.
            if(!this.waterTransform.gameObject.activeInHierarchy) {
                Vector3 scale = this.waterTransform.localScale;

                if(this.bOnlyScaleY) {
                    scale.y = this.currentFill;
                }
                else {
                    scale.x = scale.y = scale.z = this.currentFill;
                }

                this.waterTransform.localScale = scale;
                this.waterTransform.gameObject.SetActive(true);
            }

            do {
                yield return null;
                // t is measured from the coroutine's start. Mathf.Lerp clamps t, so the last pass,
                // where t is above 1, sets the level to exactly 1 before the loop ends.
                t = (Time.time - time) / duratiom;

                Vector3 scale = this.waterTransform.localScale;

                if(this.bOnlyScaleY) {
                    this.currentFill = scale.y = Mathf.Lerp(startFill, 1f, t);
                }
                else {
                    this.currentFill = scale.x = scale.y = scale.z = Mathf.Lerp(startFill, 1f, t);
                }

                this.waterTransform.localScale = scale;
            }
            while(t <= 1f);
        }

        // Also runs when the duration was 0, so the taps stop even if the bath was already full.
        if(this.tapParticles != null) {
            foreach(var particle in this.tapParticles) {
                particle.Stop();
            }
        }

        this.updateCoroutine = null;
    }

    private IEnumerator EmptyBath() {
        float startFill = this.currentFill;

        // Creates the loop only if none is playing. Its 3D position is set once, at the bath's
        // position.
        if(!this.emptyInstance.isValid() && !string.IsNullOrEmpty(this.emptyLoop)) {
            this.emptyInstance = RuntimeManager.CreateInstance(this.emptyLoop);
            this.emptyInstance.set3DAttributes(RuntimeUtils.To3DAttributes(this.transform.position));
            this.emptyInstance.start();
        }

        // Draining takes 7 s from full, or 2.8 s from 0.4. A bath that is already empty skips
        // straight to hiding the water.
        float duration = this.currentFill * 7f;
        float time = Time.time;
        float t;

        if(this.tapParticles != null) {
            foreach(var particle in this.tapParticles) {
                particle.Stop();
            }
        }

        if(duration > 0f) {
            do {
                yield return null;
                t = (Time.time - time) / duration;

                Vector3 scale = this.waterTransform.localScale;

                if(this.bOnlyScaleY) {
                    this.currentFill = scale.y = Mathf.Lerp(startFill, 0f, t);
                }
                else {
                    this.currentFill = scale.x = scale.y = scale.z = Mathf.Lerp(startFill, 0f, t);
                }

                this.waterTransform.localScale = scale;
            }
            while(t <= 1f);
        }

        // Runs after the level reaches 0, or at once if it was already 0.
        this.waterTransform.gameObject.SetActive(false);

        if(!string.IsNullOrEmpty(this.emptyOneshot) && this.emptySoundTransform) {
            RuntimeManager.PlayOneShot(this.emptyOneshot, this.emptySoundTransform.position);
        }

        if(this.emptyInstance.isValid()) {
            this.emptyInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            this.emptyInstance.release();
            this.emptyInstance.clearHandle();
        }

        this.updateCoroutine = null;
    }

    private void ServerInteract(HawkNetReader reader, HawkRPCInfo info) {
        // Buffered so late joiners get the current state; the server gets it too, so its bFill
        // follows each toggle.
        this.networkObject.SendRPC(this.RPC_CLIENT_SET_FILL, true, RPCRecievers.AllBuffered, new object[] { !this.bFill });
    }

    private void ClientSetFill(HawkNetReader reader, HawkRPCInfo info) {
        this.bFill = reader.ReadBoolean();

        // A coroutine that is stopped never clears updateCoroutine, so the field is overwritten
        // below. The next coroutine starts from wherever currentFill was left.
        if(this.updateCoroutine != null) {
            this.StopCoroutine(this.updateCoroutine);
        }

        if(this.bFill) {
            // Coroutines can't start on an inactive object. bFill is still stored, and the next
            // toggle starts from the current level.
            if(this.gameObject.activeInHierarchy) {
                this.updateCoroutine = this.StartCoroutine(this.FillBath());
            }

        }
        else {
            if(this.gameObject.activeInHierarchy) {
                this.updateCoroutine = this.StartCoroutine(this.EmptyBath());
            }
        }
    }
}
