/*
 * One-shot networked button. On the first press with a known presser, it points that player's
 * camera at a configured focus, then sets every predicate under one GUID to true and refreshes the
 * first elevator found under another GUID, then returns the camera to the player. The sequence
 * takes four seconds in total, split into two two-second waits.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;

[DisallowMultipleComponent]
[RequireComponent(typeof(TouchInteractButton))]
public class CEOOfficeButton : HawkNetworking.HawkNetworkBehaviour
{
    [SerializeField]
    string setPredicateGUIDStr;
    [SerializeField]
    string elevatorGUIDStr;

    [SerializeField]
    CameraFocusLookAt focusCamera;

    /// <summary>
    /// Latches after the first accepted press, so the sequence never repeats.
    /// </summary>
    bool bDone;

    TouchInteractButton button;

    protected override void Start()
    {
        base.Start();

        button = GetComponent<TouchInteractButton>();
        if (button)
        {
            button.onButtonPressed.AddListener(OnButtonPressed);
        }
    }
    void OnButtonPressed()
    {
        if (bDone) { return; }

        if (!button)
        {
            return;
        }

        // The presser is only recorded on the machine where the grab happened. Presses without a
        // presser leave bDone unset, so a later press can still trigger the sequence.
        PlayerController presserController = button.GetLastPresserController();
        if (presserController)
        {
            bDone = true;
            StartCoroutine(Process(presserController));
        }
    }

    /// <summary>
    /// Runs on this component, so disabling or destroying it stops the sequence partway through.
    /// </summary>
    IEnumerator Process(PlayerController presserController)
    {
        if (!presserController)
        {
            yield break;
        }

        if (focusCamera)
        {
            presserController.SetOwnerCameraFocus(focusCamera, true);
        }
        yield return new WaitForSeconds(2.0f);

        MakeTrue();

        yield return new WaitForSeconds(2.0f);

        // Checked again because the player may have been destroyed during the waits.
        if (presserController)
        {
            presserController.SetOwnerCameraFocusPlayer();
        }
    }
    void MakeTrue()
    {
        // Both GUID strings must parse, because Guid.Parse throws on malformed text.
        System.Collections.Generic.List<GUIDComponent> components = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(Guid.Parse(setPredicateGUIDStr));
        for (int i = 0; i < components.Count; i++)
        {
            SetPredicateComponent setPredicate = components[i].GetComponent<SetPredicateComponent>();
            if (setPredicate)
            {
                setPredicate.SetTrue(true, true);
            }
        }

        GUIDComponent elevator = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(Guid.Parse(elevatorGUIDStr));
        if (elevator)
        {
            Elevator elevatorComponent = elevator.GetComponent<Elevator>();
            if (elevatorComponent)
            {
                elevatorComponent.Refresh();
            }
        }
    }
}
