/*
 * Strength-test machine simulated on the server. A plate collision starts a fixed-step coroutine
 * that moves a node from nodeStart towards nodeEnd. The impact speed sets an initial acceleration
 * capped at 5, which drops by 5 per second. Progress integrates that acceleration and is clamped
 * to 0..1. Reaching 1 rings the bell once, playing the sound locally and telling other peers by
 * RPC. The run ends when the node falls back to 0, which frees the machine for the next hit.
 */
using HawkNetworking;
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
public class StrengthTest : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_ON_BELL_HIT;

    [SerializeField] private CollisionEvent plateEvent;
    [SerializeField] private Rigidbody nodeRigidbody;
    [SerializeField] private Transform nodeStart;
    [SerializeField] private Transform nodeEnd;
    [SerializeField] [EventRef] private string bellSound = "event:/Objects/Objects_StrengthTestBell";

    /// <summary>
    /// This is both the cap on starting acceleration and the deceleration rate per second. With a0
    /// as the starting value, progress peaks at about a0²/10, so a hit needs roughly 3.16 or more
    /// to reach the bell.
    /// </summary>
    private const float MaxAcceleration = 5f;

    private float acceleration;
    private float progress;
    /// <summary>
    /// Start and end positions are cached once in NetworkStart; later movement of nodeStart or
    /// nodeEnd isn't followed.
    /// </summary>
    private Vector3 nodeStartPosition;
    private Vector3 nodeEndPosition;
    /// <summary>
    /// Ensures one ring per climb. It is reset only when the run ends.
    /// </summary>
    private bool bBellOnce;
    /// <summary>
    /// Non-null while a run is active, which blocks new plate hits from restarting it.
    /// </summary>
    private Coroutine bellUpdateCoroutine;

    #region Network

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Registered with RPCValidateMask.Server, matching that only the server sends it from
        // OnBellHit.
        RPC_CLIENT_ON_BELL_HIT = networkObject.RegisterRPC(ClientOnBellHit, RPCValidateMask.Server);
    }
    
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        plateEvent.onCollisionEnter.AddListener(OnPlateCollisionEnter);
        nodeStartPosition = nodeStart.position;
        nodeEndPosition = nodeEnd.position;
    }

    #endregion

    #region Bell Pulling Logic

    private System.Collections.IEnumerator ServerBellUpdate()
    {
        WaitForFixedUpdate fixedWaitForFixedUpdate = new WaitForFixedUpdate();
        while(true)
        {
	        yield return fixedWaitForFixedUpdate;
            if(nodeRigidbody)
            {
                acceleration = Mathf.Clamp(acceleration, -MaxAcceleration, MaxAcceleration);
                // Example with a0 = 5 and fixedDeltaTime 0.02: the first step gives acceleration
                // 4.9 and progress 0.098. Acceleration reaches 0 after 1 second, when progress has
                // hit the 1.0 clamp.
                acceleration -= Time.fixedDeltaTime * MaxAcceleration;
                progress += acceleration * Time.fixedDeltaTime;
                progress = Mathf.Clamp01(progress);

                nodeRigidbody.MovePosition(Vector3.Lerp(nodeStartPosition, nodeEndPosition, progress));
                if (progress >= 1f)
                {
                    if (!bBellOnce)
                    {
                        // Zeroing at the top means the next step goes negative and the node starts
                        // falling back.
                        acceleration = 0.0f;
                        bBellOnce = true;
                        OnBellHit();
                    }
                }
                else if(progress <= 0f)
                    break;
            }
            
        }
        bBellOnce = false;
        bellUpdateCoroutine = null;
    }

    private void OnBellHit()
    {
	    if (networkObject == null)
            return;
	    
	    if (nodeEnd && !string.IsNullOrEmpty(bellSound))
	    {
		    // The sound plays on the server here; other peers play it through ClientOnBellHit.
		    RuntimeManager.PlayOneShot(bellSound, nodeEnd.position);
	    }
	    
	    if (networkObject.IsServer())
	    {
		    networkObject.SendRPC(RPC_CLIENT_ON_BELL_HIT, RPCRecievers.Others);
	    }
    }

    #endregion
    
    #region Event Functions

    private void OnPlateCollisionEnter(CollisionEvent arg0, Collision arg1)
    {
        // Only the server runs the bell simulation.
        if (networkObject == null || !networkObject.IsServer())
            return;

        // Only one run at a time; hits during a run are ignored.
        if (bellUpdateCoroutine != null)
            return;
        
        float velocity = arg1.relativeVelocity.magnitude;
        // Example: an impact at 8 m/s is clamped to 5, enough to reach the bell. An impact at 2
        // gives a peak progress of about 0.4.
        acceleration = Mathf.Clamp(velocity, 0.0f, MaxAcceleration);
        bellUpdateCoroutine = StartCoroutine(ServerBellUpdate());
    }

    private void ClientOnBellHit(HawkNetReader reader, HawkRPCInfo info)
    {
	    if (networkObject.IsServer())
            return;
	    
	    OnBellHit();
    }
    
    #endregion
}
