/*
 * Runs a cement-mixer recycling station, where the seated local driver spins a mixer by circling
 * the look axes. Rotation, progress and cement speed are kept together in inputData.
 * OnInputUpdated applies them to the mixer transform, animator, sound and progress UI. CheckInput
 * sends the driver's data to the server at most about 30 times a second over unreliable RPCs.
 * ServerUpdateInputData checks the sender, applies the data and relays it to the other peers, and
 * the server turns the machine off once progress reaches 1. Turning on fills the cement and starts
 * the mixer loop, and turning off drains it and clears the input state.
 */
using Rewired;
using System.Collections;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;
using HawkNetworking;

public class ConstructionRecycleMachineMixer : ConstructionRecycleMachineType {
    /// <summary>
    /// Scales how fast mixing raises progress; with the value 1, progress goes from 0 to 1 after
    /// one third of a second of steady positive input, since input is 3 per second.
    /// </summary>
    [SerializeField] private float progressMultipler = 1.0f;

    [SerializeField] private Transform mixerTransform;
    [SerializeField] private Animator mixerAnimator;
    [SerializeField][EventRef] private string cementFillSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_CementMixer_FillingUp";
    [SerializeField][EventRef] private string cementDrainingSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_CementMixer_Draining";
    [SerializeField][EventRef] private string cementMixerSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_CementMixer";

    [SerializeField] private Transform cementFillTransform;

    [SerializeField] private SoundRoomData soundRoom;

    private UIConstructionRecycleMachine uiConstruction;
    private Coroutine playerInputCoroutine;
    private Vector2 previousInput;

    private ConstructionRecycleMachineMixerInputData inputData;
    private float clientSendInputTime;
    private Coroutine drainFillCoroutine;
    private EventInstance fillDrainSoundInstance;
    private EventInstance cementMixerInstance;

    /// <summary>
    /// Rewired axis names read in CheckInput. The horizontal name is also passed to the spinner
    /// prompt.
    /// </summary>
    private const string Rewired_MixButton_H = "LookDeltaX";
    private const string Rewired_MixButton_V = "LookDeltaY";
    private const float InputDataSendInterval = 1.0f / 30.0f;
    /// <summary>
    /// Cement only speeds up while the absolute dot product of world up and the mixer's right axis
    /// lies in this range. That is, its right axis sits roughly 37° to 60° from vertical.
    /// </summary>
    private const float MoveCementDotMin = 0.5f;
    private const float MoveCementDotMax = 0.8f;

    /// <summary>
    /// RPC ids returned by registration and used when sending. They are only valid after
    /// RegisterRPCs has run.
    /// </summary>
    private byte RPC_SERVER_UPDATE_INPUT_DATA;
    private byte RPC_CLIENT_UPDATE_INPUT_DATA;
    private Coroutine cementMovementCoroutine;

    public override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_UPDATE_INPUT_DATA = networkObject.RegisterRPC(ServerUpdateInputData);
        RPC_CLIENT_UPDATE_INPUT_DATA = networkObject.RegisterRPC(ClientUpdateInputData);
    }

    public override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);
        // The cement mesh stays hidden until the machine is first turned on.
        cementFillTransform.gameObject.SetActive(false);
    }

    protected override void OnDestroy() {
        base.OnDestroy();

        // Both sound instances are stopped at once and released so they don't outlive the machine.
        if(fillDrainSoundInstance.isValid()) {
            fillDrainSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, fillDrainSoundInstance);
        }

        if(cementMixerInstance.isValid()) {
            cementMixerInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, cementMixerInstance);
        }
    }

    protected override void OnTurnOn() {
        base.OnTurnOn();

        // The mixer loop is only created when no instance exists, so turning on twice does not
        // stack loops.
        if(!cementMixerInstance.isValid() && !string.IsNullOrEmpty(cementMixerSound)) {
            cementMixerInstance = WobblySoundRoomManager.CreateInstance(soundRoom, cementMixerSound, 1.0f);
            cementMixerInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            cementMixerInstance.start();
        }
        
        // Any fill or drain sound still playing is cut off before the fill sound starts, because
        // both share one instance field.
        if(fillDrainSoundInstance.isValid()) {
            fillDrainSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, fillDrainSoundInstance);
            fillDrainSoundInstance.clearHandle();
        }

        if(!string.IsNullOrEmpty(cementFillSound)) {
            fillDrainSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, cementFillSound, 1.0f);
            fillDrainSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(cementFillTransform.position));
            fillDrainSoundInstance.start();
        }

        // A drain still running is stopped so it can't keep scaling the cement against the new
        // fill.
        if(drainFillCoroutine != null) {
            StopCoroutine(drainFillCoroutine);
        }

        // Clearing the speed before starting CementMovement means the coroutine starts from rest.
        // The coroutine is only started when none is running, since it sets its own handle to null
        // when it ends.
        inputData.cementSpeed = 0.0f;
        if (cementMovementCoroutine == null) {
            cementMovementCoroutine = StartCoroutine(CementMovement());
        }
        // start filling in the cement
        cementFillTransform.localScale = new Vector3(1.0f, 0.0f, 1.0f);
        cementFillTransform.gameObject.SetActive(true);
        drainFillCoroutine = StartCoroutine(FillDrainEnumerator(1.0f, 2.5f));
    }

    protected override void OnTurnOff() {
        base.OnTurnOff();

        if(fillDrainSoundInstance.isValid()) {
            fillDrainSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, fillDrainSoundInstance);
            fillDrainSoundInstance.clearHandle();
        }

        if(!string.IsNullOrEmpty(cementDrainingSound)) {
            fillDrainSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, cementDrainingSound, 1.0f);
            fillDrainSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(cementFillTransform.position));
            fillDrainSoundInstance.start();
        }

        // The mixer loop fades out rather than cutting off, while the drain sound starts fresh.
        if(cementMixerInstance.isValid()) {
            cementMixerInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, cementMixerInstance);
            cementMixerInstance.clearHandle();
        }

        if(drainFillCoroutine != null) {
            StopCoroutine(drainFillCoroutine);
        }

        // start "draining"
        cementFillTransform.gameObject.SetActive(true);
        // Draining starts from the current height, so a partly filled mesh drains from where it
        // is. The mesh is hidden only after the 1.6-second drain ends.
        drainFillCoroutine = StartCoroutine(FillDrainEnumerator(0.0f, 1.6f, () => {
            cementFillTransform.gameObject.SetActive(false);
        }));

        // Input state is replaced with a newly constructed value so the next run does not resume
        // the old rotation or progress. CheckUI then hides the spinner prompt because the machine
        // is now off.
        inputData = new ConstructionRecycleMachineMixerInputData();
        CheckUI();
    }

    /// <summary>
    /// Slows the cement when nobody drives, reducing speed by 1 per second. While a driver is
    /// seated, CheckInput owns the speed. The loop keeps running after turn-off until speed reaches
    /// 0, so the animation winds down.
    /// </summary>
    private IEnumerator CementMovement() {
        while(IsOn() || inputData.cementSpeed > 0.0f) {
            yield return null;

            if(!GetDriverController()) {
                inputData.cementSpeed = Mathf.MoveTowards(inputData.cementSpeed, 0.0f, Time.deltaTime);
                OnInputUpdated(inputData);
            }
        }
        cementMovementCoroutine = null;
    }

    /// <summary>
    /// Lerps the mesh's Y scale from its current value to targetScaleY over the given seconds. For
    /// example, with 2.5 seconds and 1.25 seconds elapsed, the scale is halfway. Mathf.Lerp clamps
    /// at 1, so the last frame lands exactly on the target.
    /// </summary>
    private IEnumerator FillDrainEnumerator(float targetScaleY, float seconds, System.Action onComplete = null) {
        Vector3 startScale = cementFillTransform.localScale;
        float startTime = Time.time;
        float time = 0.0f;
        while(time <= 1.0f) {
            yield return null;

            time = (Time.time - startTime) / seconds;

            float yScale = Mathf.Lerp(startScale.y, targetScaleY, time);
            cementFillTransform.localScale = new Vector3(startScale.x, yScale, startScale.z);
        }
        // The handle is cleared before CheckUI, because CheckUI only shows the spinner prompt once
        // no fill or drain is running.
        drainFillCoroutine = null;
        CheckUI();
        if(fillDrainSoundInstance.isValid()) {
            fillDrainSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, fillDrainSoundInstance);
            fillDrainSoundInstance.clearHandle();
        }
        onComplete?.Invoke();
    }

    /// <summary>
    /// Spinning is only offered while the machine is on and the fill has finished. CheckInput reads
    /// no axes while this prompt is hidden.
    /// </summary>
    private void CheckUI() {
        if(uiConstruction) {
            if(drainFillCoroutine == null && IsOn()) {
                uiConstruction.ShowSpinnerPrompt(Rewired_MixButton_H);
            } else {
                uiConstruction.HideSpinnerPrompt();
            }
        }
    }

    protected override void OnUIReady(UIElement ui) {
        base.OnUIReady(ui);
        ui.Show();

        // The cast yields null for other UI types, and every later use of uiConstruction checks
        // for that.
        uiConstruction = ui as UIConstructionRecycleMachine;

        CheckUI();
        // Pushes the current state so the new UI shows the right progress at once.
        OnInputUpdated(inputData);
    }

    /// <summary>
    /// Starts the per-frame input loop for the local driver, at most once.
    /// </summary>
    protected override void StartControlling(PlayerController localController) {
        base.StartControlling(localController);

        if(playerInputCoroutine == null) {
            playerInputCoroutine = StartCoroutine(CheckInput());
        }
    }

    protected override void StopControlling(PlayerController localController) {
        base.StopControlling(localController);

        // The handle is reset so a later StartControlling can start the loop again.
        if(playerInputCoroutine != null) {
            StopCoroutine(playerInputCoroutine);
            playerInputCoroutine = null;
        }
    }

    /// <summary>
    /// Turns the driver's circular look motion into mixer rotation, progress and cement speed each
    /// frame, then applies them locally.
    /// </summary>
    private IEnumerator CheckInput() {
        while(true) {
            yield return null;
            PlayerController playerController = GetDriverController();
            if(playerController) {
                PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
                if (playerControllerInputManager && playerControllerInputManager.IsGameplayInputEnabled()) {
                    Player player = playerControllerInputManager.GetRewiredPlayer();
                    if(player != null) {
                        Vector2 inputPos = Vector2.zero;
                        if(uiConstruction && uiConstruction.IsShowingSpinnerPrompt()) {
                            inputPos.x = player.GetAxisRelative(Rewired_MixButton_H, 50.0f);
                            inputPos.y = player.GetAxisRelative(Rewired_MixButton_V, 50.0f);
                        }

                        // Vector2.SignedAngle is positive for counterclockwise motion, so the
                        // negation makes clockwise motion positive. Backwards motion counts as 0,
                        // and any forward motion counts as 1 and then 3. For example, moving from
                        // (1,0) to (0,-1) gives 90, which becomes 1 and then 3. A zero vector
                        // gives 0.
                        float input = -Vector2.SignedAngle(previousInput, inputPos);
                        if(input < 0.0f) {
                            input = 0.0f;
                        } else if(input > 0.001f) {
                            input = 1.0f;
                        }
                        input *= 3;

                        float rotation = inputData.rotation;
                        // At 3 units of input and 60 frames per second, the mixer turns 5 degrees
                        // per frame. Rotation only ever decreases, and C# % keeps the sign, so it
                        // stays in the range from -360 to 0.
                        rotation -= input * Time.deltaTime * 100.0f;
                        rotation %= 360.0f;
                        inputData.rotation = rotation;
                        previousInput = inputPos;

                        float dot = Vector3.Dot(Vector3.up, mixerTransform.right);
                        dot = Mathf.Abs(dot);

                        if(input > 0.0f) {
                            inputData.progress += input * progressMultipler * Time.deltaTime;
                            inputData.progress = Mathf.Clamp01(inputData.progress);
                        }

                        // Inside the angle band, input 3 adds 30 per second, so the speed hits its
                        // cap of 1 within a few frames. Outside the band, or when input is idle,
                        // it decays by 1 per second.
                        if(input >= 0.1f && dot >= MoveCementDotMin && dot <= MoveCementDotMax) {
                            inputData.cementSpeed += input * 10.0f * Time.deltaTime;
                            inputData.cementSpeed = Mathf.Clamp01(inputData.cementSpeed);
                        } else {
                            inputData.cementSpeed = Mathf.MoveTowards(inputData.cementSpeed, 0.0f, Time.deltaTime);
                        }

                        // client: send rpc to server
                        if(Time.time - clientSendInputTime >= InputDataSendInterval) {
                            clientSendInputTime = Time.time;

                            networkObject.SendRPCUnreliable(RPC_SERVER_UPDATE_INPUT_DATA, RPCRecievers.Server, inputData.SerializeNonAlloc());
                        }
                    }
                } else {
                    // With gameplay input disabled, the cement stops immediately instead of
                    // decaying.
                    inputData.cementSpeed = 0.0f;
                }
                OnInputUpdated(inputData);
            }
        }
    }

    /// <summary>
    /// Applies one input state to the visuals, UI and sound. On the server it also ends the run
    /// when progress reaches 1.
    /// </summary>
    private void OnInputUpdated(ConstructionRecycleMachineMixerInputData inputData) {
        if(mixerTransform) {
            Vector3 localAngles = mixerTransform.localEulerAngles;
            // The spin direction follows the sign of the machine's world X scale.
            localAngles.z = inputData.rotation * transform.lossyScale.x;
            mixerTransform.localEulerAngles = localAngles;
        }

        if(uiConstruction) {
            uiConstruction.SetProgressValue(inputData.progress);
        }

        mixerAnimator.SetFloat("CementSpeed", inputData.cementSpeed);
        if (cementMixerInstance.isValid()) {
            cementMixerInstance.setParameterByName("RotationSpeed", inputData.cementSpeed);
        }

        // TurnOff returns early when the machine is already off, so repeated updates at full
        // progress are harmless.
        if (networkObject.IsServer() && Mathf.Approximately(inputData.progress, 1.0f)) {
            TurnOff();
        }
    }

    /// <summary>
    /// Receives relayed driver data on non-server peers.
    /// </summary>
    private void ClientUpdateInputData(HawkNetReader reader, HawkRPCInfo info) {
        // on the server sent back to everyone else
        if(networkObject.IsServer()) {
            return;
        }

        PlayerController driverController = GetDriverController();
        // The driver's own client already applied this data locally, so the echoed copy is
        // ignored.
        if(driverController && driverController.networkObject.IsOwner()) {
            return;
        }

        inputData = inputData.Deserialize(reader.ReadBytesAndSize());
        OnInputUpdated(inputData);
    }

    /// <summary>
    /// Accepts driver data only from the seated driver's owner or from the host, and only while the
    /// machine is on.
    /// </summary>
    private void ServerUpdateInputData(HawkNetReader reader, HawkRPCInfo info) {
        if(!networkObject.IsServer()) return;

        PlayerController driverController = GetDriverController();
        if((driverController && driverController.networkObject.GetOwner() == info.sender) || info.sender.IsHost) {
            if(IsOn()) {
                ConstructionRecycleMachineMixerInputData driverInputData = reader.ReadBytesAndSize().Deserialize<ConstructionRecycleMachineMixerInputData>();
                // When the server itself owns the driver, CheckInput already applied the data, so
                // only the relay is needed.
                if(!driverController.networkObject.IsOwner()) {
                    inputData = driverInputData;
                    OnInputUpdated(driverInputData);
                }

                // Relays the data to every peer except the server, and ClientUpdateInputData
                // filters out the driver.
                networkObject.SendRPCUnreliable(RPC_CLIENT_UPDATE_INPUT_DATA, RPCRecievers.Others, driverInputData.SerializeNonAlloc());
            }
        }
    }
}
