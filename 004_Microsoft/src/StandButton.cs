/*
 * Physics-trigger pressure plate. Non-trigger colliders with a rigidbody are recorded in
 * pressedColliders if they pass isAllowedCallback and, when minButtonForce is set, are falling
 * fast enough. The first recorded collider presses the button and the list emptying releases it.
 * The *_Server methods track bPressed and, on the server, broadcast an RPC. Every peer turns that
 * RPC into the mesh swap, sound and UnityEvents. SetServerInteractable gates pressing, and turning
 * it off releases the button after a one-second delay.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class StandButton : HawkNetworkBehaviour
{
    [SerializeField, EventRef]
    private string sound = "event:/Objects/Temple/Objects_SimonSays_Floor_Snake";

    [SerializeField]
    private bool bIsInteractable = true;
    [SerializeField]
    private GameObject pressedMesh;
    [SerializeField]
    private GameObject unpressedMesh;
    [SerializeField]
    private SoundRoom soundRoom;
    [SerializeField]
    private float minButtonForce;

    /// <summary>
    /// A false result from this callback rejects the collider before any force check.
    /// </summary>
    public HawkFuncBool<Collider> isAllowedCallback = new HawkFuncBool<Collider>();

    private List<Collider> pressedColliders = new List<Collider>();

    public UnityEvent onButtonPressed;
    public UnityEvent onButtonUnpressed;

    private bool bPressed = false;

    //RPC
    private byte RPC_CLIENT_BUTTON_SET_PRESSED;

    protected override void Awake()
    {
        base.Awake();
        // Shows the unpressed mesh at start and raises onButtonUnpressed once.
        OnButtonUnpressed();
    }

    private void OnDisable()
    {
        // Releases the button and forgets every collider, so a re-enabled plate starts empty.
        OnButtonUnpressed_Server();
        pressedColliders.Clear();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_BUTTON_SET_PRESSED = networkObject.RegisterRPC(ClientButtonSetPressed, RPCValidateMask.Server);
    }

    Coroutine stopInteractionCoroutine;
    /// <summary>
    /// Delayed release used when interaction is switched off, keeping the button down for one
    /// second.
    /// </summary>
    IEnumerator StopInteractionCoroutine()
    {
        yield return new WaitForSeconds(1);

        OnButtonUnpressed_Server();

        stopInteractionCoroutine = null;
    }

    private void OnButtonPressed_Server()
    {
        // Guards on both methods stop repeated calls from resending the same state.
        if (bPressed)
            return;
        
        bPressed = true;

        // On clients bPressed still flips but nothing is sent; visuals change only when the
        // server's RPC arrives.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_BUTTON_SET_PRESSED, true, RPCRecievers.All, true);
        }
    }

    private void OnButtonUnpressed_Server()
    {
        if (!bPressed)
            return;

        bPressed = false;

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_BUTTON_SET_PRESSED, true, RPCRecievers.All, false);
        }
    }

    private void OnButtonPressed()
    {
        if (pressedMesh)
            pressedMesh.SetActive(true);

        if (unpressedMesh)
            unpressedMesh.SetActive(false);

        if (!string.IsNullOrEmpty(sound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, sound, transform.position);
        }

        onButtonPressed?.Invoke();
    }

    private void OnButtonUnpressed()
    {
        if (pressedMesh)
            pressedMesh.SetActive(false);

        if (unpressedMesh)
            unpressedMesh.SetActive(true);

        onButtonUnpressed?.Invoke();
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.isTrigger || !gameObject.activeInHierarchy)
            return;

        if (other.attachedRigidbody)
        {
            if (!isAllowedCallback.Invoke(other))
                return;

            // A minButtonForce of 0 lets any allowed body press.
            bool bAllowed = minButtonForce == 0;
            if(!bAllowed)
            {
				float yVelocity = other.attachedRigidbody.velocity.y;
				// Example with minButtonForce 2: a body falling at -3 presses, while one at -1 or
				// moving upward is not recorded, so its later exit removes nothing.
				if (yVelocity <= 0 && yVelocity <= -minButtonForce)
					bAllowed = true;
			}   

            if (bAllowed)
            {
                pressedColliders.Add(other);

                // Only the first collider presses. If the plate is not interactable then, the
                // collider is still recorded, so re-enabling presses at once.
                if (pressedColliders.Count == 1 && bIsInteractable)
                {
                    OnButtonPressed_Server();
                }
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.isTrigger)
            return;

        // bFoundSelf also turns true when destroyed colliders are purged, since those never send
        // an exit.
        bool bFoundSelf = pressedColliders.Remove(other);

        // Iterates backwards so that RemoveAt does not skip entries.
        for(int i = pressedColliders.Count - 1; i >= 0; i--)
        {
            if(!pressedColliders[i])
            {
                pressedColliders.RemoveAt(i);
                bFoundSelf = true;
            }
        }

        // Exits of colliders that were never recorded leave the button pressed.
        if (bFoundSelf && pressedColliders.Count == 0)
        {
            OnButtonUnpressed_Server();
        }
    }

    private void ClientButtonSetPressed(HawkNetReader reader, HawkRPCInfo info)
    {
        // This local shadows the field; the RPC drives visuals only and leaves the field
        // untouched.
        bool bPressed = reader.ReadBoolean();

        if (bPressed)
            OnButtonPressed();
        else
            OnButtonUnpressed();
    }
    public void SetServerInteractable(bool bIsInteractable)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        if (this.bIsInteractable == bIsInteractable)
            return;

        this.bIsInteractable = bIsInteractable;

        // Cancels a pending delayed release, so a quick off-then-on does not release the button
        // after it is re-enabled.
        if (stopInteractionCoroutine != null)
        {
            StopCoroutine(stopInteractionCoroutine);
            stopInteractionCoroutine = null;
        }

        if (bIsInteractable)
        {
            // Something already standing on the plate presses it immediately.
            if (pressedColliders.Count > 0)
                OnButtonPressed_Server();
        }
        else
        {
            // The button stays down for one second before the delayed release.
            stopInteractionCoroutine = StartCoroutine(StopInteractionCoroutine());
        }
    }

    public bool IsInteractable()
    {
        return bIsInteractable;
    }

    public bool IsSomethingStandingOnIt()
    {
        return pressedColliders.Count > 0;
    }
}
