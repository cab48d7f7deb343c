/*
 * Drives a player-crewed cannon on the server from buffered driver input. Each fixed step it turns
 * a yaw body and a pitch body toward the driver's camera angles, and fires a networked projectile
 * when fire is held and the cooldown has passed. Network start and RPC registration come from a
 * HawkNetworkBehaviour on this object or a parent, wired up in Awake; FixedUpdate does nothing
 * until NetworkStart has stored the network object. Each shot that gets a rigidbody raises
 * onCannonFired with the projectile and tells every receiver by RPC to play the fire sound. Joint
 * child positions are captured in Awake and written back in FixedUpdate.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
[RequireComponent(typeof(PlayerControlledCannonInput))]
public class PlayerControlledCannon : MonoBehaviour
{
    /// <summary>
    /// Slerp speed factor; multiplied by fixedDeltaTime it gives the fraction of the remaining
    /// rotation covered per step, so a 0.02 s step gives 0.2.
    /// </summary>
    private const float Slerp = 10.0f;
    /// <summary>
    /// Minimum number of seconds between shots, measured with Time.time.
    /// </summary>
    private const float ShootInterval = 1.0f;
    /// <summary>
    /// Seconds after spawning before each projectile's network object is destroyed.
    /// </summary>
    private const float DestroyAfter = 5.0f;

    private byte RPC_CLIENT_FIRE;

    /// <summary>
    /// Pitch limits in degrees, applied after cameraX has been negated.
    /// </summary>
    [SerializeField]
    private float minLookX = -16.0f;

    [SerializeField]
    private float maxLookX = 16.0f;

    [SerializeField]
    private GameObject prefabToFire;

    [SerializeField]
    private Transform prefabFirePoint;

    [SerializeField]
    private Rigidbody lookUpDownRigidbody;

    [SerializeField]
    private Rigidbody lookLeftRightRigidbody;

    [SerializeField]
    [EventRef]
    private string fireSound = "event:/Objects/Objects_PaperCannon";

    private HawkNetworkBehaviour networkBehaviour;
    private HawkNetworkObject networkObject;
    private new Rigidbody rigidbody;
    private PlayerControlledCannonInput cannonInput;
    private ActionEnterExitInteract actionEnterExitInteract;

    // Joint local positions cached on awake
    private Vector3[] jointLocalPositions;
    private Joint[] joints;
    private float timeSinceStart;
    private float lastShootTime;
    /// <summary>
    /// Raised on the server with each projectile that has a rigidbody, after its velocity is set
    /// and before the fire RPC is sent.
    /// </summary>
    public System.Action<HawkNetworkBehaviour> onCannonFired;

    private void Awake()
    {
        // NetworkStart and RegisterRPCs are hooked into the network behaviour's lifecycle here; if
        // there is no network behaviour, the cannon never gets a network object and stays idle.
        networkBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }
        rigidbody = gameObject.GetComponentElseParent<Rigidbody>();
        cannonInput = GetComponent<PlayerControlledCannonInput>();
        actionEnterExitInteract = GetComponent<ActionEnterExitInteract>();

        if (networkBehaviour)
        {
            // Every pair of colliders under the network behaviour, including each collider with
            // itself, is set to ignore collisions so the cannon's own parts do not push on one
            // another.
            Collider[] colliders = networkBehaviour.GetComponentsInChildren<Collider>();
            foreach (Collider collider1 in colliders)
            {
                foreach (Collider collider2 in colliders)
                {
                    Physics.IgnoreCollision(collider1, collider2);
                }
            }
        }

        // Local positions are captured before physics runs and restored in FixedUpdate.
        joints = GetComponentsInChildren<Joint>();
        jointLocalPositions = new Vector3[joints.Length];
        for (int i = 0 ; i < joints.Length ; i++)
        {
            jointLocalPositions[i] = joints[i].transform.localPosition;
        }
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
        timeSinceStart = Time.time;
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_FIRE = networkObject.RegisterRPC(ClientOnFire);
    }

    private void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            // For the first half second after network start, the server snaps the joints back to
            // their captured local positions on every step.
            if (Time.time - timeSinceStart < 0.5f)
            {
                // Fixes constraints sometimes not being applied right away
                for (int i = 0 ; i < joints.Length ; i++)
                {
                    joints[i].transform.localPosition = jointLocalPositions[i];
                }
            }

            if (actionEnterExitInteract && actionEnterExitInteract.GetDriverController())
            {
                if (cannonInput)
                {
                    SimulateInput(cannonInput.GetLatestInput());
                }
            }
            else
            {
                // With no driver, a default input is simulated: both angles are zero and fire is
                // false. The cannon eases back toward yaw 0 and pitch 0 and never fires.
                SimulateInput(new ControlledCannonInput());
            }
        }
        else
        {
            // Needed for replication
            for (int i = 0 ; i < joints.Length ; i++)
            {
                joints[i].transform.localPosition = jointLocalPositions[i];
            }
        }
    }

    private void SimulateInput(ControlledCannonInput input)
    {
        if (lookLeftRightRigidbody)
        {
            // Only the yaw euler component is replaced; x and z keep the body's current values.
            var originalRotation = lookLeftRightRigidbody.rotation.eulerAngles;
            originalRotation.y = input.cameraY;
            var newCameraRotation = Quaternion.Euler(originalRotation);
            // With t = 0.02 * 10 = 0.2, each step closes a fifth of the remaining angle, so the
            // barrel follows the camera with some lag.
            lookLeftRightRigidbody.MoveRotation(Quaternion.Slerp(lookLeftRightRigidbody.rotation, newCameraRotation, Time.fixedDeltaTime * Slerp));
        }

        if (lookUpDownRigidbody)
        {
            // cameraX is negated before clamping; with the default limits, a cameraX of 30 becomes
            // -30 and is clamped to -16.
            float x = Mathf.Clamp(input.cameraX * -1, minLookX, maxLookX);
            var originalRotation = lookUpDownRigidbody.rotation.eulerAngles;
            originalRotation.x = x;
            var newCameraRotation = Quaternion.Euler(originalRotation);
            lookUpDownRigidbody.MoveRotation(Quaternion.Slerp(lookUpDownRigidbody.rotation, newCameraRotation, Time.fixedDeltaTime * Slerp));
        }

        // Holding fire shoots at most once per ShootInterval.
        if (input.bFire && Time.time - lastShootTime >= ShootInterval)
        {
            Fire();
        }
    }

    private void Fire()
    {
        if (prefabFirePoint == null || prefabToFire == null || actionEnterExitInteract == null)
        {
            return;
        }

        // The cooldown starts when the spawn is requested, before the spawn callback runs.
        lastShootTime = Time.time;

        // Spawn networked prefab
        NetworkPrefab.SpawnNetworkPrefab(prefabToFire, (networkBehaviour) =>
        {
            // The callback needs both the spawned behaviour and this cannon's rigidbody; if either
            // is missing, the projectile gets no velocity, event or RPC.
            if (networkBehaviour && rigidbody)
            {
                // Apply initial velocity
                Rigidbody prefabRigidbody = networkBehaviour.GetComponent<Rigidbody>();
                if (prefabRigidbody)
                {
                    if (networkBehaviour.networkObject != null)
                    {
                        networkBehaviour.networkObject.Destroy(DestroyAfter);
                    }

                    // The projectile only inherits the cannon body's current velocity; this method
                    // adds no extra launch speed.
                    prefabRigidbody.velocity = rigidbody.velocity;
                    onCannonFired?.Invoke(networkBehaviour);

                    DynamicObject dynamicObject = networkBehaviour as DynamicObject;
                    if (dynamicObject)
                    {
                        // Records the current driver as the projectile's last grabber.
                        dynamicObject.SetLastGrabber(actionEnterExitInteract.GetDriverController());
                    }

                    // The sound RPC is sent only on this path, so a projectile without a rigidbody
                    // is fired without the sound.
                    networkObject.SendRPC(RPC_CLIENT_FIRE, RPCRecievers.All);
                }
            }
        }, prefabFirePoint.transform.position, prefabFirePoint.transform.rotation);
    }

    /// <summary>
    /// Runs on each receiver and attaches the sound to the cannon so it moves with it.
    /// </summary>
    private void ClientOnFire(HawkNetReader reader, HawkRPCInfo info)
    {
        RuntimeManager.PlayOneShotAttached(fireSound, gameObject);
    }

    public ActionEnterExitInteract GetActionInteract()
    {
        return actionEnterExitInteract;
    }
}
