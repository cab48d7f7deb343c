/*
 * Spins a set of cogs and plays sound emitters while a linked elevator is moving. The elevator is
 * found from a GUID string through GUIDComponentManager, either at once if already registered or
 * later through the assigned callback. The link itself is the elevator's onMovingChanged event,
 * which starts and stops a spinning coroutine.
 */
using System;
using System.Collections;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class ElevatorCogs : MonoBehaviour
{
    [SerializeField] private string elevatorGUIDStr;
    [SerializeField] private Transform[] cogTransforms;
    [SerializeField] private StudioEventEmitter[] emitters;
    [SerializeField] private float rotationSpeed = 50.0f;
    [SerializeField] private Vector3 axis = Vector3.right;

    private Guid elevatorGUID;
    private Elevator elevator;
    private Coroutine coroutine;

    private void Start()
    {
        // The parsed GUID is kept so OnDestroy can remove the same callback it registered here.
        Guid.TryParse(elevatorGUIDStr, out elevatorGUID);

        var manager = GUIDComponentManager.Instance;
        if (manager)
        {
            var componentInstance = manager.GetFirstGUIDComponent(elevatorGUID);
            if (componentInstance)
            {
                OnElevatorAssigned(componentInstance);
            }

            manager.AddAssignedCallback(elevatorGUID, OnElevatorAssigned);
        }
    }

    private void OnDestroy()
    {
        if (GUIDComponentManager.InstanceExists)
        {
            GUIDComponentManager.Instance.RemoveAssignedCallback(elevatorGUID, OnElevatorAssigned);
        }

        if (elevator)
        {
            elevator.onMovingChanged -= OnMovingChanged;
        }
    }

    private void OnElevatorAssigned(GUIDComponent component)
    {
        elevator = component.GetComponent<Elevator>();
        if (elevator)
        {
            elevator.onMovingChanged += OnMovingChanged;
        }
    }

    private void OnMovingChanged(bool bMoving)
    {
        if (bMoving)
        {
            // ??= starts the coroutine only when none is running, so repeated move signals do not
            // stack rotations.
            coroutine ??= StartCoroutine(UpdateCogs());
        }
        else
        {
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
                coroutine = null;
            }
        }

        if (emitters != null)
        {
            for (var i = 0; i < emitters.Length; i++)
            {
                var emitter = emitters[i];
                if (emitter)
                {
                    if (bMoving)
                    {
                        emitter.Play();
                    }
                    else
                    {
                        emitter.Stop();
                    }
                }
            }
        }
    }

    private IEnumerator UpdateCogs()
    {
        yield return null;

        while (true)
        {
            if (cogTransforms != null)
            {
                // Each frame applies deltaTime times rotationSpeed degrees about axis,
                // post-multiplied so it turns in local space; at 50 degrees per second and 60
                // frames that is about 0.83 degrees per frame.
                var rot = Quaternion.AngleAxis(Time.deltaTime * rotationSpeed, axis);

                for (var i = 0; i < cogTransforms.Length; i++)
                {
                    cogTransforms[i].localRotation *= rot;
                }
            }

            yield return null;
        }
    }
}
