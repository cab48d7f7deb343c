/*
 * Drives an unmanned train on the server. Once no player has driven it for five seconds, each
 * physics step turns the engine on and runs at full acceleration between stations. When the front
 * node changes, it latches a station node that lies within 80 units. It then brakes to a stop near
 * that station, fires the station's enter hook, waits ten seconds, fires the exit hook and moves
 * on. A coroutine also sounds one to three horn blasts at random intervals of five to ten seconds.
 * The station fields keep their state between FixedUpdate calls.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerTrainAi : MonoBehaviour
{
    private const float StationWaitTime = 10.0f;
    private const float StationDistanceBeforeSlow = 80.0f;
    private const float StationDistanceBeforeStop = 10.0f;
    private const float StationTrainSpeedWhenSlowingGoingToNode = 5.0f;

    private const float SimulateTimeAfterNoDriver = 5.0f;

    private bool bSimulating = true;

    [SerializeField] private bool bAutoHorn = true;
    private PlayerTrain playerTrain;
    private PlayerTrainMovement playerTrainMovement;
    private HawkNetworking.HawkNetworkObject networkObject;

    // Station Related
    private TrainTrackNode currentNode;
    private TrainTrackStationNode currentStation;
    private TrainTrackStationNode previousStationNode;
    private float stationTime;
    private bool bAtStation;

    // Track time since last player was on train. After some time, simulate the train
    private float timeSinceLastDriver;

    // Random horns
    private const float RandomHornIntervalMin = 5.0f;
    private const float RandomHornIntervalMax = 10.0f;
    private float timeSinceLastHorn;
    private float timeTillNextHorn;

    private TrainInput input;

    private void Awake()
    {
        playerTrain = GetComponent<PlayerTrain>();
        playerTrain.onPlayerDriverChanged += OnPlayerDriverChanged;

        playerTrainMovement = GetComponent<PlayerTrainMovement>();
        if (playerTrain)
        {
            playerTrain.networkStart.AddCallback(NetworkStart);
        }

        // The first automatic horn is scheduled five to ten seconds after Awake.
        timeTillNextHorn = Time.time + Random.Range(RandomHornIntervalMin, RandomHornIntervalMax);
    }

    private void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void FixedUpdate()
    {
        // networkObject stays null until the NetworkStart callback runs, so no AI runs before
        // networking has started.
        if (networkObject == null) return;

        if (networkObject.IsServer())
        {
            SimulateAI();
        }
    }

    private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Records entering and leaving alike, and SimulateAI measures its five-second delay from
        // this moment.
        timeSinceLastDriver = Time.time;

        if (currentDriver)
        {
            bSimulating = false;
        }
        else
        {
            bSimulating = true;
        }
    }

    private void SimulateAI()
    {
        // Example: if a driver leaves at t=20, the AI resumes on the first step after t=25.
        if (!bSimulating || Time.time - timeSinceLastDriver <= SimulateTimeAfterNoDriver) return;

        if (playerTrain == null || playerTrainMovement == null || playerTrain.GetDriverPlayerController() != null)
            return;

        if (networkObject == null || !networkObject.IsServer()) return;

        if (playerTrain)
        {
            playerTrain.TurnEngineOn();
        }

        if (!bAtStation)
        {
            // An empty currentStation means the train is travelling; a set one means it is
            // approaching or stopping at that station.
            if (!currentStation)
            {
                // travelling - check for end of current node
                TrainTrackNode front = playerTrainMovement.GetFrontTravelingTrainTrackNode();
                TrainTrackStationNode stationNode = playerTrainMovement.GetFrontTravelingTowardsTrackStationNode();

                // Station checks run only when the front node changes, so a station found beyond
                // 80 units is not checked again until the next node.
                if (front != currentNode)
                {
                    currentNode = front;

                    bool bFoundStation = stationNode != null && !currentStation;

                    if (bFoundStation)
                    {
                        bool bApproachingStation = Vector3.Distance(transform.position, stationNode.transform.position) <= StationDistanceBeforeSlow;

                        if (bApproachingStation)
                        {
                            // A station is latched only while previousStationNode is empty. That
                            // field is cleared only on a node change with no station in range, so
                            // after a stop the train must pass such a node before it can stop
                            // again.
                            if (!previousStationNode && !currentStation)
                            {
                                previousStationNode = stationNode;
                                currentStation = stationNode;
                            }
                        }
                        else
                        {
                            previousStationNode = null;
                        }
                    }
                    else previousStationNode = null;
                }

                // Full acceleration is applied on every travelling step, including the step that
                // latches a station.
                FullSpeed();
            }
            else
            {
                // slow down
                float currentSpeed = playerTrainMovement.GetCurrentSpeed();
                // Example: at speed 8 it brakes, and at speed 3 more than 10 units before the
                // station it accelerates again, so the approach speed hovers near 5 until within
                // 10 units.
                if (currentSpeed >= StationTrainSpeedWhenSlowingGoingToNode)
                {
                    SlowDown();
                }
                else if (Vector3.Distance(transform.position, currentStation.transform.position) <= StationDistanceBeforeStop)
                {
                    SlowDown();
                }
                else
                {
                    Vector3 lookAt = currentStation.transform.position - transform.position;
                    float dot = Vector3.Dot(transform.forward, lookAt);
                    if (dot < 0)
                    {
                        SlowDown();
                    }
                    else FullSpeed();
                }

                if (playerTrainMovement != null)
                {
                    // Uses the speed read at the start of this step, before this step's input was
                    // applied.
                    bAtStation = Mathf.Abs(currentSpeed) <= (0.01f);

                    if (bAtStation)
                    {
                        currentStation.OnTrainEnteredStation(playerTrain);
                    }
                }
            }
        }
        else
        {
            // stationTime was last set by SlowDown, so the ten-second wait counts from the final
            // braking call; no input is applied while waiting.
            if (Time.time - stationTime >= StationWaitTime)
            {
                bAtStation = false;

                if (currentStation != null)
                {
                    currentStation.OnTrainExitedStation(playerTrain);
                    currentStation = null;
                }
            }
        }

        // A new horn sequence starts only when none is running and the scheduled time has passed.
        if (bAutoHorn && currentHornCoroutine == null && timeTillNextHorn - Time.time <= 0f)
        {
            currentHornCoroutine = StartCoroutine(NextHorn());
        }
    }

    /// <summary>
    /// These shared wait objects are reused by every train's horn coroutine.
    /// </summary>
    private static WaitForSeconds waitForSeconds_One = new WaitForSeconds(1.0f);
    private static WaitForSeconds waitForSeconds_Half = new WaitForSeconds(0.5f);
    private Coroutine currentHornCoroutine;

    private System.Collections.IEnumerator NextHorn()
    {
        if (playerTrain && playerTrain.networkObject.IsServer())
        {
            // The integer range excludes 3, so the roll is 0, 1 or 2, giving one, two or three
            // one-second blasts with half-second gaps.
            int randomHorn = Random.Range(0, 3);
            switch (randomHorn)
            {
                case 0:
                    playerTrain.Horn(true);
                    yield return waitForSeconds_One;
                    playerTrain.Horn(false);
                    break;
                case 1:
                    playerTrain.Horn(true);
                    yield return waitForSeconds_One;
                    playerTrain.Horn(false);
                    yield return waitForSeconds_Half;
                    playerTrain.Horn(true);
                    yield return waitForSeconds_One;
                    playerTrain.Horn(false);
                    break;
                default:
                    playerTrain.Horn(true);
                    yield return waitForSeconds_One;
                    playerTrain.Horn(false);
                    yield return waitForSeconds_Half;
                    playerTrain.Horn(true);
                    yield return waitForSeconds_One;
                    playerTrain.Horn(false);
                    yield return waitForSeconds_Half;
                    playerTrain.Horn(true);
                    yield return waitForSeconds_One;
                    playerTrain.Horn(false);
                    break;
            }
        }

        // After the blasts it waits one frame, forces the horn off and schedules the next
        // sequence, so the interval counts from the end of this one.
        yield return null;

        playerTrain.Horn(false);
        currentHornCoroutine = null;
        timeTillNextHorn = Time.time + Random.Range(RandomHornIntervalMin, RandomHornIntervalMax);
    }

    private void FullSpeed()
    {
        if (playerTrainMovement == null) return;

        input.acceleration = 1.0f;
        playerTrainMovement.SimulateMovement(input);
    }

    private void SlowDown()
    {
        if (playerTrainMovement == null) return;

        // Pushes against the current motion: speed 3 gives -1, speed 0.4 gives -0.4, and speed
        // -0.5 gives 0.5.
        input.acceleration = Mathf.Clamp(-playerTrainMovement.GetCurrentSpeed(), -1.0f, 1.0f);
        playerTrainMovement.SimulateMovement(input);

        stationTime = Time.time;
    }
}
