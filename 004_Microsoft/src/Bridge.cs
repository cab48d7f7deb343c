/*
 * Server-driven drawbridge whose two door rigidbodies swing open and shut on a timer. Only the
 * server runs FixedUpdate: after timeTillBridgeToggle idle seconds it flips the target, and
 * UpdateBridge turns both doors toward it each physics step. Start and stop are announced to every
 * peer with a timestep, so clients can play or end the move sound and drop stale messages. Clients
 * disable themselves and ask the server once for the current door rotations; otherwise they rely
 * on the transform sync, which is enabled only while the doors move.
 */
using FMODUnity;
using HawkNetworking;
using UMod.Interface.Extension;
using UnityEngine;

[DisallowMultipleComponent]
public class Bridge : StaticObject, IWobblySetBool
{
    [SerializeField]
    private Rigidbody leftBridgeDoor;

    [SerializeField]
    private Rigidbody rightBridgeDoor;

    [SerializeField]
    private float timeTillBridgeToggle = 60f;

    [SerializeField]
    private float bridgeSpeed = 2.5f;

    private bool bIsOpen;
    private bool bIsMoving;

    private const float BridgeOpen = 20f;
    private const float BridgeClosed = 0f;

    private float bridgeDoorRotation;
    private float lastBridgeToggle;

    private HawkTransformSync transformSync;

    private byte RPC_SERVER_REQUEST_ROTATION;
    private byte RPC_CLIENT_RECIEVE_ROTATION;
    private byte RPC_CLIENT_MOVING_STATE_CHANGED;

    private Vector3 leftEulers;
    private Vector3 rightEulers;

    [SerializeField, EventRef] private string moveSound = "event:/Objects/Objects_Drawbridge_Movement";
    
    private FMOD.Studio.EventInstance moveSoundInstance;

    private ulong movingStateTimestep;

    protected override void Awake()
    {
        base.Awake();

        transformSync = GetComponent<HawkTransformSync>();

        bIsOpen = false;

        if (leftBridgeDoor && rightBridgeDoor)
        {
            // The starting eulers are kept so that only z changes later and the doors keep their x
            // and y tilt.
            leftEulers = leftBridgeDoor.rotation.eulerAngles;
            rightEulers = rightBridgeDoor.rotation.eulerAngles;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (moveSoundInstance.isValid())
        {
            moveSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            moveSoundInstance.release();
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_REQUEST_ROTATION = networkObject.RegisterRPC(ServerRequestRotation);
        RPC_CLIENT_RECIEVE_ROTATION = networkObject.RegisterRPC(ClientRecieveRotation);
        RPC_CLIENT_MOVING_STATE_CHANGED = networkObject.RegisterRPC(ClientMovingStateChanged);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Clients never run FixedUpdate, so toggling and movement happen only on the server.
        if (!networkObject.IsServer())
        {
            enabled = false;

            // A late-joining client gets the resting door rotations this way, because the
            // transform sync is off while the bridge is still.
            networkObject.SendRPC(RPC_SERVER_REQUEST_ROTATION, RPCRecievers.Server);
        }
    }

    private void FixedUpdate()
    {
        if (!bIsMoving)
        {
            // The interval counts from the last toggle or stop, so with 60 s the bridge rests a
            // full minute after each move ends.
            if ((Time.time - lastBridgeToggle) >= timeTillBridgeToggle)
            {
                ToggleBridge();
            }
        }

        UpdateBridge();
    }

    private void UpdateBridge()
    {
        if (bIsMoving)
        {
            if (bIsOpen)
            {
                if (Mathf.Approximately(bridgeDoorRotation, BridgeOpen))
                {
                    OnServerMovingStopped();
                }
                else
                {
                    // MoveTowardsAngle caps each step at bridgeSpeed × fixedDeltaTime degrees. At
                    // 2.5 with a 0.02 s step that is 0.05°, so the full 20° takes 8 s.
                    bridgeDoorRotation = Mathf.MoveTowardsAngle(bridgeDoorRotation, BridgeOpen, bridgeSpeed * Time.fixedDeltaTime);
                }
            }
            else
            {
                if (Mathf.Approximately(bridgeDoorRotation, BridgeClosed))
                {
                    OnServerMovingStopped();
                }
                else
                {
                    bridgeDoorRotation = Mathf.MoveTowardsAngle(bridgeDoorRotation, BridgeClosed, bridgeSpeed * Time.fixedDeltaTime);
                }
            }

            if (leftBridgeDoor != null && rightBridgeDoor != null)
            {
                leftEulers.z = bridgeDoorRotation;
                // The right door gets the negated angle so the two halves turn as mirror images.
                rightEulers.z = -bridgeDoorRotation;

                leftBridgeDoor.MoveRotation(Quaternion.Euler(leftEulers));
                rightBridgeDoor.MoveRotation(Quaternion.Euler(rightEulers));
            }
        }
    }

    private void OnServerMovingStarted()
    {
        if (transformSync)
        {
            transformSync.enabled = true;
        }
        
        bIsMoving = true;

        // Sent to all peers, the server included, with the current timestep so receivers can tell
        // newer messages from older ones.
        networkObject.SendRPC(RPC_CLIENT_MOVING_STATE_CHANGED, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bIsMoving);
    }

    private void OnServerMovingStopped()
    {
        if (transformSync)
        {
            transformSync.enabled = false;
        }
        
        lastBridgeToggle = Time.time;

        bIsMoving = false;

        networkObject.SendRPC(RPC_CLIENT_MOVING_STATE_CHANGED, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bIsMoving);
    }

    public void ToggleBridge()
    {
        // The timer resets before the server and chunk checks, so a refused toggle waits a full
        // interval before it is tried again.
        lastBridgeToggle = Time.time;

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // With no WorldManager the bridge always toggles; otherwise it toggles only when its chunk
        // is loaded. Calling this mid-move flips the target, and the doors turn back from their
        // current angle.
        if (WorldManager.Instance == false || WorldManager.Instance.IsChunkLoaded(WorldManager.WorldToChunkSpace(transform.position)))
        {
            bIsOpen = !bIsOpen;

            OnServerMovingStarted();
        }
    }

    /// <summary>
    /// Both checks report false while the doors are moving.
    /// </summary>
    public bool IsBridgeOpen()
    {
        return (!bIsMoving && bIsOpen);
    }

    public bool IsBridgeClosed()
    {
        return (!bIsMoving && !bIsOpen);
    }

    public void Set(bool bValue)
    {
    }

    public void Toggle()
    {
        ToggleBridge();
    }

    private void ClientMovingStateChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        ulong timestep = reader.ReadUInt64();

        // Messages that are not newer than the last applied one are dropped, so a delayed start
        // cannot restart the sound after a later stop.
        if (movingStateTimestep >= timestep)
        {
            return;
        }

        movingStateTimestep = timestep;

        bool bMoving = reader.ReadBoolean();

        if (bMoving)
        {
            if (!moveSoundInstance.isValid())
            {
                moveSoundInstance = RuntimeManager.CreateInstance(moveSound);
                moveSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                moveSoundInstance.start();
            }
        }
        else
        {
            if (moveSoundInstance.isValid())
            {
                // The cue lets the event move past its sustain point, and release frees the
                // instance once it finishes.
                moveSoundInstance.triggerCue();
                moveSoundInstance.release();
                moveSoundInstance.clearHandle();
            }
        }
    }

    private void ServerRequestRotation(HawkNetReader reader, HawkRPCInfo info)
    {
        if (leftBridgeDoor != null && rightBridgeDoor != null)
        {
            networkObject.SendRPC(RPC_CLIENT_RECIEVE_ROTATION, info.sender, leftBridgeDoor.transform.rotation, rightBridgeDoor.transform.rotation);
        }
    }

    private void ClientRecieveRotation(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server's own doors are authoritative, so the reply is ignored there.
        if (networkObject.IsServer())
        {
            return;
        }

        if (leftBridgeDoor != null && rightBridgeDoor != null)
        {
            leftBridgeDoor.transform.rotation = reader.ReadQuaternion();
            rightBridgeDoor.transform.rotation = reader.ReadQuaternion();
        }
    }
}
