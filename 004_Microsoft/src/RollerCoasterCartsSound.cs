/*
 * Attaches one FMOD event instance to each cart rigidbody and drives two parameters on every
 * instance from the lead cart. VehicleSpeed is 0 or 1 from the moving flag, and AxisX is the lead
 * cart's pitch in signed degrees. Start looks up the parameter IDs once, and OnDestroy stops and
 * releases each instance.
 */
using UnityEngine;

using System;
using System.Collections.Generic;

using FMOD.Studio;
using FMODUnity;

public class RollerCoasterCartsSound : MonoBehaviour
{
    [SerializeField, EventRef]
    private string rollercoasterSound = "event:/Objects/Objects_Rollercoaster";

    private RollerCoasterCarts coasterCarts;

    private readonly List<EventInstance> eventInstances = new List<EventInstance>();

    private void Start()
    {
        // Unity runs Start after every Awake, so the carts have already built their parts.
        EventDescription eventDescription = RuntimeManager.GetEventDescription(rollercoasterSound);

        eventDescription.getParameterDescriptionByName("AxisX", out PARAMETER_DESCRIPTION parameterDescription);
        rollercoasterSound_AxisX = parameterDescription.id;
        eventDescription.getParameterDescriptionByName("VehicleSpeed", out parameterDescription);
        rollercoasterSound_VehicleSpeed = parameterDescription.id;

        coasterCarts = GetComponent<RollerCoasterCarts>();
        if (coasterCarts)
        {
            var cartParts = coasterCarts.GetCartParts();
            var cartSoundsLength = cartParts.Length >= 1 ? cartParts.Length : 1;
            for (var i = 0; i < cartSoundsLength; i++)
            {
                var cartPart = cartParts[i];
                if (cartPart != null && cartPart.rigidbody)
                {
                    var eventInstance = RuntimeManager.CreateInstance(rollercoasterSound);
                    if (eventInstance.isValid())
                    {
                        RuntimeManager.AttachInstanceToGameObject(eventInstance, cartPart.rigidbody.transform, cartPart.rigidbody);
                        eventInstance.start();
                        eventInstances.Add(eventInstance);
                    }
                }
            }
        }
    }

    private PARAMETER_ID rollercoasterSound_VehicleSpeed;

    private PARAMETER_ID rollercoasterSound_AxisX;

    public void SetMoving(bool bMoving, Rigidbody first)
    {
        // DeltaAngle maps eulerAngles.x from 0..360 to -180..180, so 350 becomes -10.
        float rotationAxis = Mathf.DeltaAngle(0, first.rotation.eulerAngles.x);
        // Convert.ToInt32 turns the flag into 1 or 0, which is stored as a float parameter value.
        float convertBMoving = Convert.ToInt32(bMoving);
        foreach (var instance in eventInstances)
        {
            instance.setParameterByID(rollercoasterSound_VehicleSpeed, convertBMoving);
            instance.setParameterByID(rollercoasterSound_AxisX, rotationAxis);
        }
    }

    private void OnDestroy()
    {
        foreach (var instance in eventInstances)
        {
            instance.stop(STOP_MODE.IMMEDIATE);
            instance.release();
        }
    }
}
