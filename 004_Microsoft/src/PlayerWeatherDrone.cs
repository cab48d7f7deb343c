/*
 * Adds a capture net to a helicopter. The local driver gets an input hint. Pressing it asks the
 * server to toggle, and the server checks that the driver made the request and that the drone is
 * airborne or the net is already out. It then broadcasts the new state, which every peer writes
 * into the animator's bNetOut flag. Animation events mark when the net is actually open, and only
 * then do server-side triggers collect research objects or pull parachuted ones toward the net.
 * While the engine runs, coroutines tilt the blade holders and refresh the hint.
 */
using HawkNetworking;
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Events;

public class PlayerWeatherDrone : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Action name under which the hint is added, removed and checked.
    /// </summary>
    const string WeatherDroneNetToggle = "Vehicle_Special_1";

    [SerializeField]
    Transform[] bladeHolders = null;
    [SerializeField]
    float bladeHolderMaxAngle = 25f;
    [SerializeField]
    Animator animator = null;
    [SerializeField]
    Transform groundedTransform = null;
    [SerializeField]
    float groundedRadius = 0.5f;
    [SerializeField]
    ColliderTriggerEvent netColliderTrigger = null;
    [SerializeField]
    ColliderTriggerEvent captureForceTrigger = null;
    [SerializeField]
    CameraFocusVehicle netNotOutCameraFocus = null;
    [SerializeField]
    CameraFocusVehicle netOutCameraFocus = null;
    [SerializeField]
    LocalizedString deployNetText = null;
    [SerializeField]
    LocalizedString retractNetText = null;

    PlayerHelicopter helicopter = null;
    PlayerHelicopterMovement movement = null;

    Coroutine bladeHoldersUpdateCoroutine;
    Coroutine fixedUpdateCoroutine;

    /// <summary>
    /// True only between the NetOpened and NetClosed animation events, while IsNetOut reads the
    /// requested animator state.
    /// </summary>
    bool bNetOpen;

    Coroutine updateCaptureForceCoroutine;

    /// <summary>
    /// Counts how many of an object's colliders are inside the capture trigger. An object with
    /// several colliders is dropped only when its last one leaves. The list holds the same objects
    /// for index-based iteration.
    /// </summary>
    Dictionary<DynamicObject, int> dynamicObjectsInCaptureDic = new Dictionary<DynamicObject, int>();
    List<DynamicObject> dynamicObjectsInCapture = new List<DynamicObject>();

    Quaternion currentBladeHolderRotation = Quaternion.identity;

    int groundMask;

    byte RPC_SERVER_TOGGLE_NET = 0;
    byte RPC_CLIENT_TOGGLE_NET = 0;

    public Action<PlayerWeatherDrone, Collider> onNetTrigger;


    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_TOGGLE_NET = networkObject.RegisterRPC(ServerToggleNet);
        // Toggle broadcasts are accepted only from the server.
        RPC_CLIENT_TOGGLE_NET = networkObject.RegisterRPC(ClientToggleNet, RPCValidateMask.Server);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only these layers count as ground for IsPhysicsGrounded.
        groundMask = LayerMask.GetMask("Terrain", "World", "WorldLarge", "Building");

        helicopter = GetComponent<PlayerHelicopter>();
        helicopter.onEngineTurnedOn += OnEngineTurnedOn;
        helicopter.onEngineTurnedOff += OnEngineTurnedOff;
        helicopter.onPlayerDriverChanged += OnDriverChanged;
        helicopter.onPlayerEntered.AddCallback(OnPlayerEntered);

        // Net collection and capture forces run only on the server.
        if (networkObject.IsServer())
        {
            netColliderTrigger.onTriggerEnter.AddListener(OnNetColliderTriggerEnter);
            captureForceTrigger.onTriggerEnter.AddListener(OnCaptureForceTriggerEnter);
            captureForceTrigger.onTriggerExit.AddListener(OnCaptureForceTriggerExit);
        }

        movement = GetComponent<PlayerHelicopterMovement>();
    }

    void OnDisable()
    {
        updateCaptureForceCoroutine = null;
    }

    void AnimationEvent_NetOpened()
    {
        bNetOpen = true;
    }

    void AnimationEvent_NetClosed()
    {
        bNetOpen = false;
        // Closing the net forgets every tracked object. The force coroutine then ends on its next
        // pass because the list is empty.
        dynamicObjectsInCaptureDic.Clear();
        dynamicObjectsInCapture.Clear();
    }

    void OnPlayerEntered(PlayerController controller)
    {
        ApplyCamera();
    }

    void OnNetColliderTriggerEnter(ColliderTriggerEvent arg0, Collider collider)
    {
        if (!bNetOpen)
            return;

        WeatherResearchDynamic dynamic = collider.GetComponentInParent<WeatherResearchDynamic>();
        if (dynamic)
        {
            WeatherResearchParachute chute = dynamic.GetComponentInChildren<WeatherResearchParachute>();
            // Objects without a parachute are collected at once; those with one are collected only
            // once the chute is open.
            if(!chute || chute.IsChuteOpen())
                dynamic.ServerCollected(this);
        }

        // Raised for every collider that enters while the net is open, whether or not anything was
        // collected.
        onNetTrigger?.Invoke(this, collider);
    }

    void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Hints follow local drivers only: the previous local driver loses the hint and the new
        // local driver gains it.
        if (previousDriver && previousDriver.IsLocal())
            OnFinishedControlling(previousDriver);

        if (currentDriver && currentDriver.IsLocal())
            OnStartedControling(currentDriver);
    }

    /// <summary>
    /// Removes and re-adds the hint each physics step so its text matches the net state. On the
    /// ground with the net in, the hint stays removed, matching the server's refusal to deploy
    /// there.
    /// </summary>
    void RefreshControling()
    {
        if (helicopter)
        {
            PlayerController driver = helicopter.GetDriverPlayerController();
            if (driver && driver.IsLocal())
            {
                OnFinishedControlling(driver);

                if (!IsPhysicsGrounded() || IsNetOut())
                    OnStartedControling(driver);
            }
        }
    }

    void OnStartedControling(PlayerController driverController)
    {
        PlayerControllerInputHint playerControllerInputHint = driverController.GetPlayerControllerInputHint();
        if (playerControllerInputHint && animator)
        {
            if (!IsNetOut())
                playerControllerInputHint.AddHint(this, WeatherDroneNetToggle, deployNetText.GetLocalizedString(), OnDeployNet_ButtonUpdate);
            else
                playerControllerInputHint.AddHint(this, WeatherDroneNetToggle, retractNetText.GetLocalizedString(), OnDeployNet_ButtonUpdate);
        }
    }

    void OnDeployNet_ButtonUpdate(InputHintData hintData, Player player)
    {
        // Sends only on the frame the button goes down and only from the local driver; the server
        // checks ownership again.
        if (player.GetButtonDown(hintData.actionName) && networkObject != null && helicopter)
        {
            PlayerController driverController = helicopter.GetDriverPlayerController();
            if (driverController && driverController.IsLocal())
            {
                networkObject.SendRPC(RPC_SERVER_TOGGLE_NET, RPCRecievers.Server);
            }
        }
    }

    void ApplyCamera()
    {
        ActionEnterExitInteract interactive = GetComponent<ActionEnterExitInteract>();
        if (interactive)
        {
            var playerControllers = interactive.GetVehicleInfo().GetControllersInVehicle();
            foreach (PlayerController driverController in playerControllers)
            {
                if (driverController)
                {
                    // Every occupant, not just the driver, gets the camera focus that matches the
                    // current net state.
                    driverController.SetOwnerCameraFocus(IsNetOut() ? netOutCameraFocus : netNotOutCameraFocus, true);
                }
            }
        }
    }

    void OnFinishedControlling(PlayerController driverController)
    {
        PlayerControllerInputHint playerControllerInputHint = driverController.GetPlayerControllerInputHint();
        if (playerControllerInputHint)
        {
            playerControllerInputHint.RemoveHint(this, WeatherDroneNetToggle);
        }
    }

    void OnEngineTurnedOn()
    {
        if (bladeHoldersUpdateCoroutine != null)
            StopCoroutine(bladeHoldersUpdateCoroutine);

        if (fixedUpdateCoroutine != null)
            StopCoroutine(fixedUpdateCoroutine);

        // StartCoroutine cannot run on an inactive object, so the coroutines restart only while
        // the object is active.
        if (gameObject.activeInHierarchy)
        {
            bladeHoldersUpdateCoroutine = StartCoroutine(UpdateBladeHolders());
            fixedUpdateCoroutine = StartCoroutine(FixedUpdateSpecial());
        }
    }

    void OnEngineTurnedOff()
    {
        if (bladeHoldersUpdateCoroutine != null)
        {
            StopCoroutine(bladeHoldersUpdateCoroutine);
            bladeHoldersUpdateCoroutine = null;
        }

        if (fixedUpdateCoroutine != null)
        {
            StopCoroutine(fixedUpdateCoroutine);
            fixedUpdateCoroutine = null;
        }
    }

    IEnumerator FixedUpdateSpecial()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        while (true)
        {
            yield return fixedUpdate;

            RefreshControling();
        }
    }

    IEnumerator UpdateBladeHolders()
    {
        while (true)
        {
            yield return null;

            float acc = movement.GetAccelerationInput();
            // The tilt target scales with acceleration input: with a max of 25 and an input of
            // 0.4, the target is 10 degrees about the local X axis.
            float maxAngle = bladeHolderMaxAngle * acc;

            // Turns at most 10 degrees per second, so swinging from 0 to 25 degrees takes 2.5
            // seconds.
            currentBladeHolderRotation = Quaternion.RotateTowards(currentBladeHolderRotation, Quaternion.AngleAxis(maxAngle, Vector3.right), Time.deltaTime * 10f);

            if (bladeHolders != null)
            {
                foreach (Transform a in bladeHolders)
                {
                    a.localRotation = currentBladeHolderRotation;
                }
            }
        }
    }

    void OnCaptureForceTriggerEnter(ColliderTriggerEvent arg0, Collider collider)
    {
        if (!bNetOpen)
            return;

        DynamicObject dynamicObject = collider.GetComponentInParent<DynamicObject>();
        if(dynamicObject && dynamicObject.GetComponentInChildren<WeatherResearchParachute>())
        {
            if (dynamicObjectsInCaptureDic.ContainsKey(dynamicObject))
                dynamicObjectsInCaptureDic[dynamicObject]++;
            else
            {
                dynamicObjectsInCaptureDic.Add(dynamicObject, 1);
                dynamicObjectsInCapture.Add(dynamicObject);

                // One coroutine serves every tracked object. It is started for a new object only
                // when none is running.
                if (updateCaptureForceCoroutine == null && gameObject.activeInHierarchy)
                    updateCaptureForceCoroutine = StartCoroutine(UpdateCaptureForce());
            }
        }
    }

    void OnCaptureForceTriggerExit(ColliderTriggerEvent arg0, Collider collider)
    {
        if (!bNetOpen)
            return;

        DynamicObject dynamicObject = collider.GetComponentInParent<DynamicObject>();
        if (dynamicObject)
        {
            if(dynamicObjectsInCaptureDic.ContainsKey(dynamicObject))
            {
                dynamicObjectsInCaptureDic[dynamicObject]--;
                if (dynamicObjectsInCaptureDic[dynamicObject] <= 0)
                {
                    dynamicObjectsInCaptureDic.Remove(dynamicObject);
                    dynamicObjectsInCapture.Remove(dynamicObject);

                    if (updateCaptureForceCoroutine != null && dynamicObjectsInCapture.Count == 0)
                    {
                        StopCoroutine(updateCaptureForceCoroutine);
                        updateCaptureForceCoroutine = null;
                    }
                }
            }
        }
    }

    IEnumerator UpdateCaptureForce()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        // The loop ends by itself once the list empties, such as after the net closes, and then
        // clears its handle.
        while (dynamicObjectsInCapture.Count != 0)
        {
            yield return fixedUpdate;

            Vector3 position = captureForceTrigger.transform.position;

            for (int i = dynamicObjectsInCapture.Count - 1; i >= 0; i--)
            {
                DynamicObject dynamicObject = dynamicObjectsInCapture[i];
                if (!dynamicObject)
                {
                    // Destroyed objects fail Unity's null check and are dropped from the list.
                    dynamicObjectsInCapture.RemoveAt(i);
                    continue;
                }

                WeatherResearchParachute weatherParachute = dynamicObject.GetComponentInChildren<WeatherResearchParachute>();
                if (dynamicObject && weatherParachute.IsChuteOpen())
                {
                    Rigidbody dynamicRigidbody = dynamicObject.GetRigidbody();
                    Vector3 dirToCapture = (position - dynamicRigidbody.position).normalized;
                    // VelocityChange ignores mass and adds 3 units per second of velocity toward
                    // the trigger's centre each physics step. At 50 steps per second, that is 150
                    // units per second gained each second while the chute stays open.
                    dynamicRigidbody.AddForce(dirToCapture * 3f, ForceMode.VelocityChange);
                }
            }
        }

        updateCaptureForceCoroutine = null;
    }


    void ServerToggleNet(HawkNetReader reader, HawkRPCInfo info)
    {
        if (helicopter)
        {
            PlayerController driverController = helicopter.GetDriverPlayerController();
            // Only the owner of the current driver may toggle the net.
            if (driverController && driverController.networkObject.GetOwner() == info.sender)
            {
                // Deploying needs the drone off the ground; retracting is allowed anywhere.
                if (!IsPhysicsGrounded() || IsNetOut())
                {
                    // Sends the opposite of the current state to every peer, the server included,
                    // and each peer's animator applies it in ClientToggleNet.
                    networkObject.SendRPC(RPC_CLIENT_TOGGLE_NET, true, RPCRecievers.All, !IsNetOut());
                }
            }
        }
    }

    void ClientToggleNet(HawkNetReader reader, HawkRPCInfo info)
    {
        SetNetOut(reader.ReadBoolean());
        RefreshControling();

        if (networkObject.IsServer())
        {
            // With the net out, movement runs at half speed.
            if (movement)
                movement.SetSpeedMul(IsNetOut() ? .5f : 1f);

            ApplyCamera();
        }
    }

    void SetNetOut(bool bNetOut)
    {
        if (animator)
        {
            animator.SetBool("bNetOut", bNetOut);
        }
    }

    bool IsNetOut()
    {
        // The animator parameter is the only record of the requested net state. Without an
        // animator, the net counts as in.
        return animator && animator.GetBool("bNetOut");
    }

    bool IsPhysicsGrounded()
    {
        // Trigger colliders are ignored, so only solid geometry on the ground layers counts.
        return Physics.CheckSphere(groundedTransform.position, groundedRadius, groundMask, QueryTriggerInteraction.Ignore);
    }

    void OnDrawGizmosSelected()
    {
        if (groundedTransform)
        {
            Gizmos.color = Color.blue;
            Gizmos.DrawWireSphere(groundedTransform.position, groundedRadius);
        }
    }
}
