/*
 * Runs one machine stage in which rubble rides a conveyor to a crusher and is smashed by the
 * seated driver. When the stage turns on, the server moves the rubble to the crusher point and
 * then flags it ready. The ready flag shows the UI and starts polling the driver's Jump button,
 * which sends a smash request to the server. The server checks that the sender owns the driver
 * controller and broadcasts the crush animation trigger. In AnimationEvent_Crush the server
 * advances the rubble; once the rubble reports it is finished, it is moved to the end point and
 * the stage turns off.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using Rewired;
using UnityEngine;

public class ConstructionRecycleMachineCrusher : ConstructionRecycleMachineType
{
    private const string Rewired_CrushButton = "Jump";

    [SerializeField]
    private ConstructionRecycleMachineCrusher_Rubble rubble;
    [SerializeField]
    private Transform rubbleStartTransform;
    [SerializeField]
    private Transform rubbleCrusherTransform;
    [SerializeField]
    private Transform rubbleEndTransform;
    [SerializeField]
    private ConveyorBeltPlatform conveyorBelt;
    [SerializeField]
    private Animator crusherAnimator;
    [SerializeField]
    private CameraShakeSettings shakeSettings;
    [SerializeField]
    private PlayerControllersRadius shakeRadius;
    [SerializeField]
    private BaseParticle crushParticlePrefab;

    /// <summary>
    /// Set by OnUIReady when the UI element is a UIConstructionRecycleMachine; every UI call checks
    /// it first.
    /// </summary>
    private UIConstructionRecycleMachine uiConstruction;
    /// <summary>
    /// Non-null while a MoveRubble coroutine runs, so a second move is not started on top of it.
    /// </summary>
    private Coroutine rubbleCoroutine;
    private Coroutine playerInputCoroutine;
    private bool bReadyToSmash;
    private byte RPC_CLIENT_SET_RUBBLE_READY_TO_SMASH;
    private byte RPC_SERVER_SMASH;
    private byte RPC_CLIENT_SMASH;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_RUBBLE_READY_TO_SMASH = networkObject.RegisterRPC(ClientSetRubbleReadyToSmash);
        RPC_SERVER_SMASH = networkObject.RegisterRPC(ServerSmash);
        RPC_CLIENT_SMASH = networkObject.RegisterRPC(ClientSmash);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        rubble.gameObject.SetActive(false);
    }

    /// <summary>
    /// Runs on every peer where the crusher animation plays. The rubble advance and the
    /// end-of-stage move happen only on the server. The particle, button prompt, UI refresh and
    /// camera shake happen locally.
    /// </summary>
    public void AnimationEvent_Crush()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            if (rubble.Smash())
            {
                SetReadyToSmash(false);
                if (rubbleCoroutine == null)
                {
                    rubbleCoroutine = StartCoroutine(MoveRubble(rubbleEndTransform, delegate
                    {
                        TurnOff();
                    }));
                }
            }
        }
        if (crushParticlePrefab)
        {
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(crushParticlePrefab, rubbleCrusherTransform.position, rubbleCrusherTransform.rotation, soundRoom: SoundRoom.None);
        }

        if (uiConstruction)
        {
            uiConstruction.ShowButtonPrompt(Rewired_CrushButton);
        }
        CheckUI();

        if (shakeRadius)
        {
            List<PlayerController> playerControllers = shakeRadius.GetPlayerControllers(true);
            for (int i = 0; i < playerControllers.Count; i++)
            {
                playerControllers[i].ShakeCamera(shakeSettings);
            }
        }
    }

    protected override void OnTurnOn()
    {
        base.OnTurnOn();
        if (rubble && rubbleStartTransform)
        {
            rubble.gameObject.SetActive(true);
            rubble.transform.SetPositionAndRotation(rubbleStartTransform.position, rubbleStartTransform.rotation);
            rubble.ResetRubble();
        }

        // Only the server moves the rubble; other peers learn the ready flag through
        // SetReadyToSmash.
        if (networkObject.IsServer())
        {
            if (rubbleCoroutine == null)
            {
                SetReadyToSmash(false);
                rubbleCoroutine = StartCoroutine(MoveRubble(rubbleCrusherTransform, delegate
                {
                    SetReadyToSmash(true);
                }));
            }
        }
    }

    /// <summary>
    /// Each frame, moves the rubble toward endLocation at the conveyor's current speed while the
    /// belt runs. It then snaps the rubble exactly onto the target, stops the belt, runs onComplete
    /// and clears rubbleCoroutine.
    /// </summary>
    private IEnumerator MoveRubble(Transform endLocation, System.Action onComplete = null)
    {
        var bFinishedMoving = false;
        if (conveyorBelt)
        {
            conveyorBelt.SetIsOn(true);
        }
        SetReadyToSmash(false);
        while (!bFinishedMoving)
        {
            yield return null;

            Vector3 difference = endLocation.transform.position - rubble.transform.position;
            rubble.transform.position += difference.normalized * conveyorBelt.GetCurrentSpeed() * Time.deltaTime;
            // The finish test uses the distance measured before this frame's step. A squared
            // distance of 0.005 is about 0.07 units; at speed 2 and 0.02 s per frame, each step
            // covers 0.04 units.
            bFinishedMoving = difference.sqrMagnitude <= 0.005f;           
        }
        rubble.transform.position = endLocation.transform.position;

        if (conveyorBelt)
        {
            conveyorBelt.SetIsOn(false);
        }
        onComplete?.Invoke();
        rubbleCoroutine = null;
    }

    protected override void OnUIReady(UIElement ui)
    {
        base.OnUIReady(ui);

        uiConstruction = ui as UIConstructionRecycleMachine;
        CheckUI();
    }

    /// <summary>
    /// Mirrors bReadyToSmash into the UI: shown or hidden, plus progress from the rubble stage. One
    /// input-polling coroutine runs while ready with a UI present and is stopped otherwise.
    /// </summary>
    private void CheckUI()
    {
        if (uiConstruction)
        {
            if (bReadyToSmash)
            {
                uiConstruction.Show();
            }
            else
            {
                uiConstruction.Hide();
            }
            uiConstruction.SetProgressValue(rubble.GetSmashProgress());
        }

        if (uiConstruction && bReadyToSmash)
        {
            uiConstruction.ShowButtonPrompt(Rewired_CrushButton);
            if (playerInputCoroutine == null)
            {
                playerInputCoroutine = StartCoroutine(CheckInput());
            }
        }
        else
        {
            if (playerInputCoroutine != null)
            {
                StopCoroutine(playerInputCoroutine);
                playerInputCoroutine = null;
            }
        }
    }

    /// <summary>
    /// Polls each frame while the prompt is visible. A press hides the prompt, so one press sends
    /// one smash request until AnimationEvent_Crush shows the prompt again.
    /// </summary>
    private IEnumerator CheckInput()
    {
        while (true)
        {
            yield return null;
            if (uiConstruction && uiConstruction.IsShowingButtonPrompt())
            {
                PlayerController driverController = GetDriverController();
                if (driverController)
                {
                    PlayerControllerInputManager inputManager = driverController.GetPlayerControllerInputManager();
                    if (inputManager)
                    {
                        if (inputManager.IsGameplayInputEnabled())
                        {
                            Player rewiredPlayer = inputManager.GetRewiredPlayer();
                            if (rewiredPlayer != null && rewiredPlayer.GetButtonDown(Rewired_CrushButton))
                            {
                                uiConstruction.HideButtonPrompt();
                                networkObject.SendRPC(RPC_SERVER_SMASH, RPCRecievers.Server);
                            }
                        }
                    }
                }                
            }
        }
    }

    /// <summary>
    /// Stops any rubble move, clears the ready flag on the server and hides the rubble.
    /// </summary>
    protected override void OnTurnOff()
    {
        base.OnTurnOff();
        if (rubbleCoroutine != null)
        {
            StopCoroutine(rubbleCoroutine);
            rubbleCoroutine = null;
        }
        if (networkObject.IsServer())
        {
            SetReadyToSmash(false);
        }

        if (rubble)
        {
            rubble.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Rejects requests from anyone but the owner of the current driver controller, and any request
    /// while the stage is off.
    /// </summary>
    private void ServerSmash(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController driverController = GetDriverController();
        if (!driverController || driverController.networkObject.GetOwner() != info.sender)
        {
            return;
        }
        if (!IsOn())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SMASH, RPCRecievers.All);
    }

    /// <summary>
    /// Host-only: sets the tCrush trigger on every peer; the rubble itself is advanced in
    /// AnimationEvent_Crush.
    /// </summary>
    private void ClientSmash(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        if (crusherAnimator)
        {
            crusherAnimator.SetTrigger("tCrush");
        }
        CheckUI();                
    }

    private void ClientSetRubbleReadyToSmash(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        bool bReadyToSmash = reader.ReadBoolean();
        SetReadyToSmash_Internal(bReadyToSmash);
    }

    /// <summary>
    /// Server-only and skipped when unchanged. It sends the new value to the other peers, then
    /// applies it locally so the server's UI updates too.
    /// </summary>
    private void SetReadyToSmash(bool bReadyToSmash)
    {
        if (this.bReadyToSmash == bReadyToSmash)
        {
            return;
        }

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_RUBBLE_READY_TO_SMASH, true, RPCRecievers.Others, bReadyToSmash);
        SetReadyToSmash_Internal(bReadyToSmash);
    }

    private void SetReadyToSmash_Internal(bool bReadyToSmash)
    {
        this.bReadyToSmash = bReadyToSmash;
        CheckUI();
    }
}
