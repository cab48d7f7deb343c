/*
 * Runs a networked ride machine that one player at a time mounts through ActionEnterExitInteract.
 * On the server, an Animator drives a target transform. Animator state callbacks start and stop a
 * coroutine that moves the rigidbody onto that target and broadcasts a curve-derived intensity,
 * cowValue. On the client that owns the driver, a quick-time loop shows a prompt for a random
 * action at intervals that shorten as cowValue rises. Correct presses raise a counter that is
 * broadcast to every client. A wrong press or a missed prompt asks the server to evacuate the
 * rider. All machines loop the ride sound and feed it the body's angle and cowValue.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using FMODUnity;
using HawkNetworking;
using Rewired;
using Wobbly.Core.Input;
using System.Collections.Generic;

public class CowRideMachine : HawkNetworkBehaviour
{
    [SerializeField] private ActionEnterExitInteract actionEnterExitInteract;
    [SerializeField] private Animator animator;
    [SerializeField] private Transform target;
    [SerializeField] private Rigidbody rigidbody;

    [SerializeField]
    private AssetReference cowRideUIPrefab;
    [SerializeField, EventRef]
    private string sound = "event:/Objects/Arcade/Objects_Arcade_Lobby_BuckingBronco";
    [SerializeField, EventRef]
    private string pressedEventOneshot;
    [SerializeField, EventRef]
    private string failedOneshot;
    [SerializeField]
    private SoundRoomData soundRoom;

    [SerializeField]
    private AnimationCurve cowMadnessCurve;

    [SerializeField]
    private TMPro.TextMeshPro worldCounterText;
    [SerializeField]
    private PlayerVisibilityRenderer worldCounterRenderer;

    /// <summary>
    /// The quick-time interval is drawn from a range that slides from the slowest pair toward the
    /// fastest pair as cowValue goes from 0 to 1.
    /// </summary>
    [SerializeField]
    private float slowestQuickTimeSecondsMin = 2;
    [SerializeField]
    private float slowestQuickTimeSecondsMax = 3f;
    [SerializeField]
    private float fastestQuickTimeSecondsMin = 0.4f;
    [SerializeField]
    private float fastestQuickTimeSecondsMax = 0.6f;

    /// <summary>
    /// Action names, used both to poll Rewired buttons and to look up prompt glyphs; a quick-time
    /// index is always in 0..Length-1.
    /// </summary>
    private static string[] Action_Quicktime_Events = {
        "Quicktime_Event_01",
        "Quicktime_Event_02",
        "Quicktime_Event_03",
    };

    private Coroutine serverSyncPhysicsCoroutine;
    private Coroutine gameUpdateCoroutine;
    /// <summary>
    /// Players whose UI is still loading asynchronously, so a repeated enter does not start a
    /// second load.
    /// </summary>
    private HashSet<PlayerController> awaitingUI = new HashSet<PlayerController>();

    private Dictionary<PlayerController, UIElement> uiDic = new();
    /// <summary>
    /// Delayed UI teardown per player, kept so a re-entry within the delay can cancel it.
    /// </summary>
    private Dictionary<PlayerController, Coroutine> destroyingUICoroutines = new();

    private byte RPC_CLIENT_UPDATE_COW_VALUE;
    private byte RPC_SERVER_FAILED;
    private byte RPC_CLIENT_UPDATE_COUNTER;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        // Intensity updates are registered with the Server validate mask, while counter updates go
        // through ClientUpdateCounterValidate.
        RPC_CLIENT_UPDATE_COW_VALUE = networkObject.RegisterRPC(ClientUpdateCowValue, RPCValidateMask.Server);
        RPC_SERVER_FAILED = networkObject.RegisterRPC(ServerFailed);
        RPC_CLIENT_UPDATE_COUNTER = networkObject.RegisterRPC(ClientUpdateCounter, ClientUpdateCounterValidate);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        actionEnterExitInteract.onDriverChanged += OnDriverChanged;
        // The Animator runs only on the server, so the animation state callbacks that call
        // AnimationStarted and AnimationStopped fire only there.
        animator.enabled = networkObject.IsServer();
        if (networkObject.IsServer())
        {
            // Puts the server into the idle state: interaction enabled, physics coroutine stopped
            // and transform sync off.
            AnimationStopped();
        }
        if (worldCounterRenderer)
        {
            worldCounterRenderer.gameObject.SetActive(false);
        }
    }

    FMOD.Studio.EventInstance soundInstance;

    /// <summary>
    /// Stops the ride sound without fade and releases every UI element still held, including ones
    /// waiting on a delayed teardown.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
        }
        foreach (var kvp in uiDic)
        {
            if (kvp.Value)
            {
                AddressablesHelper.DestroyRelease(kvp.Value.gameObject);
            }
        }
        uiDic.Clear();
    }

    /// <summary>
    /// Ride intensity, normally the curve value. It is written by the server coroutine and by the
    /// RPC, reset to 0 on each driver change, and read for quick-time pacing and the sound
    /// parameter.
    /// </summary>
    private float cowValue = 0;

    /// <summary>
    /// Runs on every machine when the driver changes. Local UI is handled only for local players,
    /// and the exit is handled before the enter so a swap can be processed in one call.
    /// </summary>
    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // The bool is true only while a driver exists, since the Unity object converts to false
        // when null.
        animator.SetBool("bOn", currentDriver);
        SetWorldCounter(0);
        cowValue = 0;
        if (previousDriver && previousDriver.IsLocal())
        {
            OnLocalDriverExit(previousDriver);
        }

        if (currentDriver && currentDriver.IsLocal())
        {
            OnLocalDriverEnter(currentDriver);
        }

        if (worldCounterRenderer)
        {
            worldCounterRenderer.gameObject.SetActive(currentDriver);
        }

        if (currentDriver)
        {
            if (!soundInstance.isValid() && !string.IsNullOrEmpty(sound))
            {
                soundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, sound);
                soundInstance.set3DAttributes(rigidbody.position.To3DAttributes());
                soundInstance.start();
            }
            // Restarts the loop so a new driver begins with a fresh timer and counter rather than
            // continuing the previous rider's state.
            if (gameUpdateCoroutine != null)
            {
                StopCoroutine(gameUpdateCoroutine);
            }
            gameUpdateCoroutine = StartCoroutine(GameUpdate());
        }
        else
        {
            if (gameUpdateCoroutine != null)
            {
                StopCoroutine(gameUpdateCoroutine);
            }
            // Played whenever the seat empties, whether the rider was kicked or left.
            if (!string.IsNullOrEmpty(failedOneshot))
            {
                RuntimeManager.PlayOneShot(failedOneshot, transform.position);
            }
            if (soundInstance.isValid())
            {
                soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
                // Clearing the handle makes isValid false, so the next driver creates a new
                // instance.
                soundInstance.clearHandle();
            }
        }
    }

    private void OnLocalDriverEnter(PlayerController playerController)
    {
        if (awaitingUI.Contains(playerController))
        {
            return;
        }

        if (worldCounterRenderer)
        {
            // The rider sees the counter in their own UI, so the world text is hidden for them.
            worldCounterRenderer.Hide(playerController);
        }
          
        awaitingUI.Add(playerController);

        // A pending teardown is cancelled and the old element destroyed at once, which also
        // removes its key from uiDic so the later Add does not hit a duplicate key.
        if (destroyingUICoroutines.TryGetValue(playerController, out Coroutine destroyingUICoroutine))
        {
            StopCoroutine(destroyingUICoroutine);
            destroyingUICoroutines.Remove(playerController);
            DestroyAndRemoveUI(playerController);
        }

        var playerControllerUI = playerController.GetPlayerControllerUI();
        if (playerControllerUI)
        {
            playerControllerUI.CreateUIOnGameplayCanvas(cowRideUIPrefab, x =>
            {
                awaitingUI.Remove(playerController);
                // The load finishes later, so the element is released if in the meantime the
                // player was destroyed, another player took the seat, or this machine was
                // destroyed.
                if (!playerController || actionEnterExitInteract.GetDriverController() != playerController || !this)
                {
                    if (x)
                    {
                        Addressables.ReleaseInstance(x.gameObject);
                    }
                    return;
                }
                if (x)
                {
                    x.Show();
                    uiDic.Add(playerController, x);
                }
            });
        }
    }

    private void OnLocalDriverExit(PlayerController playerController)
    {
        if (worldCounterRenderer)
        {
            worldCounterRenderer.Show(playerController);
        }
        // StartCoroutine cannot run on an inactive object, so no delayed teardown is scheduled
        // then.
        if (gameObject.activeInHierarchy)
        {
            if (destroyingUICoroutines.TryGetValue(playerController, out var destroyingUICoroutine))
            {
                StopCoroutine(destroyingUICoroutine);
                destroyingUICoroutines.Remove(playerController);
            }

            // The UI stays up for 3 seconds after exit before it is released.
            destroyingUICoroutine = StartCoroutine(DestroyAndRemoveUIAfter(playerController, 3));
            destroyingUICoroutines.Add(playerController, destroyingUICoroutine);
        }
    }

    System.Collections.IEnumerator DestroyAndRemoveUIAfter(PlayerController playerController, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        DestroyAndRemoveUI(playerController);
    }

    void DestroyAndRemoveUI(PlayerController playerController)
    {
        if (uiDic.TryGetValue(playerController, out UIElement elementObject))
        {
            Addressables.ReleaseInstance(elementObject.gameObject);
            uiDic.Remove(playerController);
        }
    }

    public void AnimationStarted()
    {
        // disable enter exit when we animating
        if (actionEnterExitInteract)
        {
            // Entering and leaving are blocked while the ride animates.
            actionEnterExitInteract.SetInteractable(false, bForce: false);
        }

        if (serverSyncPhysicsCoroutine != null)
        {
            StopCoroutine(serverSyncPhysicsCoroutine);
            serverSyncPhysicsCoroutine = null;
        }
        // Any running physics loop is stopped first, so only one ServerCowUpdate runs at a time.
        serverSyncPhysicsCoroutine = StartCoroutine(ServerCowUpdate());

        var sync = GetComponent<HawkTransformSync>();
        if (sync)
        {
            sync.SetSyncEnabled(true);
        }
    }

    /// <summary>
    /// Reverses AnimationStarted: re-enables interaction, stops the physics loop and turns
    /// transform sync off.
    /// </summary>
    public void AnimationStopped()
    {
        if (actionEnterExitInteract)
        {
            actionEnterExitInteract.SetInteractable(true, bForce: false);
        }
        if (serverSyncPhysicsCoroutine != null)
        {
            StopCoroutine(serverSyncPhysicsCoroutine);
            serverSyncPhysicsCoroutine = null;
        }
        var sync = GetComponent<HawkTransformSync>();
        if (sync)
        {
            sync.SetSyncEnabled(false);
        }
    }

    /// <summary>
    /// Server loop that runs once per physics step until it is stopped.
    /// </summary>
    System.Collections.IEnumerator ServerCowUpdate()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        float startTime = Time.time;

        // Despite its name, this holds the time of the last send.
        var timeSinceLastSent = Time.time;
        while (true)
        {
            yield return fixedUpdate;
            // sync physics position and rotation over network
            rigidbody.MovePosition(target.position);
            rigidbody.MoveRotation(target.rotation);

            float timeSinceStartTime = Time.time - startTime;

            // The curve is sampled by seconds since the animation started, so the ride's intensity
            // follows the curve's shape over time.
            float cowMadness = cowMadnessCurve.Evaluate(timeSinceStartTime);
            animator.SetFloat("Value", cowMadness);

            // Throttles sends to at most one every 0.1 s. With a 0.02 s fixed step, that is every
            // fifth step.
            if (Time.time - timeSinceLastSent >= 0.1f)
            {
                timeSinceLastSent = Time.time;
                // send "cowValue" value for client sound engine 
                if (actionEnterExitInteract.GetDriverController())
                {
                    cowValue = cowMadness;
                    networkObject.SendRPCUnreliable(RPC_CLIENT_UPDATE_COW_VALUE, RPCRecievers.All, cowMadness);
                }
            }
        }
    }

    /// <summary>
    /// Prompt cycle: each time the timer elapses, a still-visible prompt means it was missed and
    /// the ride fails; otherwise a prompt for currentActionIndex is shown. While it shows, any
    /// other action's button fails at once and the shown action's button scores.
    /// </summary>
    System.Collections.IEnumerator GameUpdate()
    {
        float time = Time.time;
        // The index drawn here is the one the first prompt uses; each later draw is stored in
        // nextAction and applied only after a successful press.
        float timeTillQuickTime = GetTimeTillNextQuickTime(out var nextAction);
        int currentActionIndex = nextAction;
        int counter = 0;
        while (actionEnterExitInteract.GetDriverController())
        {
            yield return null;
            var driver = actionEnterExitInteract.GetDriverController();
            if (driver.IsLocal())
            {
                if (uiDic.TryGetValue(driver, out UIElement uiElement) && uiElement)
                {
                    var uiCowRide = uiElement as UIPlayerBasedCowRideMachine;
                    var inputManager = driver.GetPlayerControllerInputManager();
                    if (inputManager)
                    {
                        // The interval is redrawn here with the current cowValue, so pacing speeds
                        // up as the ride intensifies.
                        if (Time.time - time >= timeTillQuickTime)
                        {
                            time = Time.time;                            
                            timeTillQuickTime = GetTimeTillNextQuickTime(out nextAction);
                            // A prompt still visible when the timer elapses was never answered.
                            if (uiCowRide.IsGlythShowing())
                            {
                                uiCowRide.HideGlyth();
                                Failed();
                                yield break;
                            }

                            Player player = inputManager.GetRewiredPlayer();
                            if (player != null)
                            {
                                uiCowRide.ShowGlyth(InputGlyphs.GetGlyph(player, Action_Quicktime_Events[currentActionIndex]));
                            }
                        } 
                        else if (uiCowRide.IsGlythShowing())
                        {
                            Player player = inputManager.GetRewiredPlayer();
                            if (player != null)
                            {
                                // Wrong buttons are checked before the correct one, so pressing
                                // both in the same frame counts as a failure.
                                for (int i = 0; i < Action_Quicktime_Events.Length; i++)
                                {
                                    if (i != currentActionIndex && player.GetButtonDown(Action_Quicktime_Events[i]))
                                    {
                                        uiCowRide.HideGlyth();
                                        Failed();
                                        yield break;
                                    }
                                }
                                if (player.GetButtonDown(Action_Quicktime_Events[currentActionIndex]))
                                {
                                    counter++;
                                    uiCowRide.SetCounter(counter);
                                    uiCowRide.HideGlyth();
                                    // The next prompt uses the index drawn at the last timer
                                    // reset.
                                    currentActionIndex = nextAction;
                                    networkObject.SendRPC(RPC_CLIENT_UPDATE_COUNTER, RPCRecievers.All, counter);
                                }
                            }
                        }
                    }
                }
            }

            // Runs on every machine with the sound instance, not only the rider's.
            if (soundInstance.isValid())
            {
                // Both vectors are unit length, so this is the cosine of the angle to world
                // forward: 1 when aligned, 0 at 90 degrees and -1 when reversed.
                var angle = Vector3.Dot(Vector3.forward, rigidbody.transform.forward);
                soundInstance.setParameterByName("XAngle", angle);
                soundInstance.setParameterByName("CowValue", cowValue);
            }
        }
    }

    private void SetWorldCounter(int counter)
    {
        if (worldCounterText)
        {
            worldCounterText.text = counter.ToString();
        }
    }
    /// <summary>
    /// The server checks the sender before acting on this request.
    /// </summary>
    void Failed()
    {
        networkObject.SendRPC(RPC_SERVER_FAILED, RPCRecievers.Server);
    }

    /// <summary>
    /// Mathf.Lerp clamps cowValue to 0..1. At 0 the interval is 2..3 s, at 1 it is 0.4..0.6 s, and
    /// at 0.5 it is 1.2..1.8 s. The integer Random.Range excludes its maximum, so the index is 0, 1
    /// or 2.
    /// </summary>
    float GetTimeTillNextQuickTime(out int indexOfAction)
    {
        float min = Mathf.Lerp(slowestQuickTimeSecondsMin, fastestQuickTimeSecondsMin, cowValue);
        float max = Mathf.Lerp(slowestQuickTimeSecondsMax, fastestQuickTimeSecondsMax, cowValue);
        indexOfAction = Random.Range(0, Action_Quicktime_Events.Length);
        return Random.Range(min, max);
    }

    /// <summary>
    /// Accepts a counter update only from the owner of the current driver's network object. With no
    /// interact or no driver, it is rejected.
    /// </summary>
    private bool ClientUpdateCounterValidate(HawkRPCValidateInfo validateInfo)
    {
        if (actionEnterExitInteract)
        {
            var driver = actionEnterExitInteract.GetDriverController();
            if (driver)
            {
                return driver.networkObject.GetOwner() == validateInfo.sender;
            }
        }
        return false;
    }

    /// <summary>
    /// Updates the world text and plays the press sound on each receiver.
    /// </summary>
    private void ClientUpdateCounter(HawkNetReader reader, HawkRPCInfo info)
    {
        SetWorldCounter(reader.ReadInt32());
        if (!string.IsNullOrEmpty(pressedEventOneshot))
        {
            RuntimeManager.PlayOneShot(pressedEventOneshot, transform.position);
        }
    }

    private void ClientUpdateCowValue(HawkNetReader reader, HawkRPCInfo info)
    {
        cowValue = reader.ReadSingle();
    }

    /// <summary>
    /// The sender must own the current driver, so only the rider can eject themselves.
    /// </summary>
    private void ServerFailed(HawkNetReader reader, HawkRPCInfo info)
    {
        // tell everyone to close menu and play sound
        if (networkObject.IsServer())
        {
            var driver = actionEnterExitInteract.GetDriverController();
            if (driver && driver.networkObject.GetOwner() == info.sender)
            {
                // kick
                actionEnterExitInteract.EvacuateAll(true);
            }
        }
    }
}

/// <summary>
/// Animator state behaviour that forwards entry into a state to the CowRideMachine on the
/// Animator's own object, calling AnimationStarted or AnimationStopped depending on the serialized
/// stateStarting value.
/// </summary>
public class CowRideMachineAnimationState : StateMachineBehaviour
{
    [SerializeField]
    private CowRideMachineAnimationStateStarting stateStarting;
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);
        CowRideMachine cowRide = animator.transform.GetComponent<CowRideMachine>();
        if (cowRide)
        {
            switch (stateStarting)
            {
                case CowRideMachineAnimationStateStarting.Starting:
                    cowRide.AnimationStarted();
                    break;
                case CowRideMachineAnimationStateStarting.Stopped:
                    cowRide.AnimationStopped();
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Selects which CowRideMachine callback a state triggers on entry.
    /// </summary>
    public enum CowRideMachineAnimationStateStarting
    {
        Starting,
        Stopped,
    }
}
