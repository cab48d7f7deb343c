/*
 * Mirrors an object holder's connected state. Connecting shows one set of objects and hides
 * another on every machine, and on the server it also switches the HIFI system and the touch
 * button sets. NetworkStart applies the current state once before subscribing, so everything
 * starts correct even if the holder was already connected.
 */
using HawkNetworking;
using UnityEngine;

public class DressAsClownFuseBox : HawkNetworkSubBehaviour
{
    [SerializeField] private ObjectHolder objectHolder;
    [SerializeField] private GameObject[] showWhenObjectConnected;
    [SerializeField] private GameObject[] hideWhenObjectConnected;

    [SerializeField] private TouchButtonSet[] buttons;

    [SerializeField] private HIFISystem hIFISystem;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Applying the current state before subscribing covers a connection made before
        // NetworkStart.
        OnObjectConnectedChanged(objectHolder.IsObjectConnected());

        objectHolder.onObjectConnectedChanged += OnObjectConnectedChanged;
    }

    private void OnObjectConnectedChanged(bool bConnected)
    {
        if (showWhenObjectConnected != null)
        {
            for (int i = 0; i < showWhenObjectConnected.Length; ++i)
            {
                showWhenObjectConnected[i].SetActive(bConnected);
            }
        }

        if (hideWhenObjectConnected != null)
        {
            for (int i = 0; i < hideWhenObjectConnected.Length; ++i)
            {
                hideWhenObjectConnected[i].SetActive(!bConnected);
            }
        }

        // Only the server switches the HIFI system and the buttons. Clients update only the shown
        // and hidden objects.
        if (networkObject != null && networkObject.IsServer())
        {
            if (hIFISystem)
            {
                hIFISystem.SetOn(bConnected);
            }

            if (buttons != null)
            {
                foreach (TouchButtonSet set in buttons)
                {
                    if (set)
                    {
                        set.SetOn(bConnected, true, true);
                    }
                }
            }
        }
    }
}
