/*
 * Seats a matching key orb in this object with a fixed joint when the orb's collider enters the
 * key trigger, and tracks whether a key is seated. An orb matches when its GUID string equals
 * keyGUID. On a match the orb is ungrabbed, snapped to the trigger and jointed, and then the
 * attach event and sound fire, with an RPC to all receivers on the server. When the joint breaks,
 * the key is cleared, the detach event fires and a cooldown starts before another key can seat.
 * Clients copy the server's attach state in ClientSetKeyAttached.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class PuzzleKeyHole : HawkNetworkBehaviour
{
    [SerializeField]
    [EventRef]
    private string keyAttachedSound = "event:/Objects/Objects_PuzzleJungleComplete";
    
    [SerializeField]
    private string keyGUID;

    [SerializeField]
    private ColliderTriggerEvent keyTrigger;

    [SerializeField]
    public UnityEngine.Events.UnityEvent onKeyAttached;

    [SerializeField]
    public UnityEngine.Events.UnityEvent onKeyDeattached;

    /// <summary>
    /// When true, the joint is weakened after a second so the key can be pulled off. When false,
    /// the key object is pinned to this object's scene and the joint keeps infinite break force.
    /// </summary>
    [SerializeField]
    private bool bIsInChunk = true;

    /// <summary>
    /// Break force set one second after attaching in chunk mode; a pull above it breaks the joint
    /// and raises OnJointBreak.
    /// </summary>
    const float BreakForce = 1000.0f;
    const float BreakInterval = 2.0f;

    private PuzzleKeyOrb puzzleKey;
    /// <summary>
    /// Time.time of the last joint break, compared with BreakInterval: a break at t=10 blocks new
    /// attaches until t=12.
    /// </summary>
    private float timeSinceBreak;

    private FixedJoint joint;
    private bool bAttached;
    private byte RPC_CLIENT_SET_KEY_ATTACHED;

    protected override void Awake()
    {
        base.Awake();

        if (keyTrigger)
        {
            keyTrigger.onTriggerEnter.AddListener(OnKeyTriggerEnter);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_KEY_ATTACHED = networkObject.RegisterRPC(ClientSetKeyAttached);
    }

    void OnKeyTriggerEnter(ColliderTriggerEvent colliderTriggerEvent, Collider collider)
    {
        // Only one key is held at a time; while one is seated, later trigger entries are ignored.
        if (puzzleKey)
        {
            return;
        }

        WorldDynamicObject worldDynamicObject = collider.GetComponentElseParent<WorldDynamicObject>();

        // Outside chunk mode, the original world object is swapped for its replacement and this
        // entry is dropped. Only a non-original object reaches the attach code below.
        if (worldDynamicObject && !bIsInChunk && worldDynamicObject.IsOrignalObject())
        {
            worldDynamicObject.ForceReplacement();

            return;
        }

        // Stops a key that just broke free from snapping straight back in.
        if (Time.time - timeSinceBreak < BreakInterval)
        {
            return;
        }

        PuzzleKeyOrb puzzleKeyOrb = collider.GetComponentElseParent<PuzzleKeyOrb>();

        if (puzzleKeyOrb)
        {
            GUIDComponent guidComponent = puzzleKeyOrb.GetGUIDComponent();

            if (guidComponent && guidComponent.GetGUIDString() == keyGUID)
            {
                puzzleKey = puzzleKeyOrb;

                GrabStat grabStat = puzzleKeyOrb.GetComponent<GrabStat>();
                
                if(grabStat)
                {
                    // Releases every player's grip so the joint is not fighting a hand.
                    grabStat.ForceUngrabAll();
                }

                Rigidbody puzzleKeyRigidbody = puzzleKeyOrb.GetComponent<Rigidbody>();

                if (puzzleKeyRigidbody)
                {
                    joint = gameObject.AddComponent<FixedJoint>();

                    if (joint)
                    {
                        // Both the rigidbody and transform positions are set so the orb already
                        // sits at the trigger when the joint records the connected pose.
                        puzzleKeyRigidbody.position = keyTrigger.transform.position;
                        puzzleKeyRigidbody.transform.position = keyTrigger.transform.position;
                        joint.connectedBody = puzzleKeyRigidbody;

                        // Infinite force keeps the freshly snapped joint from tearing at once; in
                        // chunk mode ReduceBreakForce lowers it later.
                        joint.breakForce = float.PositiveInfinity;

                        if (bIsInChunk)
                        {
                            StartCoroutine(ReduceBreakForce(joint));
                        }
                        else if(worldDynamicObject)
                        {
                            // Keeps the key object in this key hole's scene rather than letting it
                            // follow chunk or scene changes.
                            worldDynamicObject.SetAllowedSceneChanged(false);
                            worldDynamicObject.SetMoveSceneOnChunkChanged(false);

                            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(worldDynamicObject.gameObject, transform.gameObject.scene);
                        }
                    }

                    OnKeyAttached();
                }
            }
        }
    }

    void OnKeyAttached()
    {
        bAttached = true;

        onKeyAttached?.Invoke();

        RuntimeManager.PlayOneShot(keyAttachedSound, transform.position);

        // Only the server broadcasts. ClientSetKeyAttached returns early on the server, so the
        // server does not handle its own message a second time.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_KEY_ATTACHED, true, RPCRecievers.All, true);
        }
    }

    void OnKeyDeattached()
    {
        bAttached = false;
        
        onKeyDeattached?.Invoke();

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_KEY_ATTACHED, true, RPCRecievers.All, false);
        }
    }

    IEnumerator ReduceBreakForce(Joint joint)
    {
        yield return new WaitForSeconds(1.0f);

        if(joint)
        {
            joint.breakForce = BreakForce;
        }
    }

    /// <summary>
    /// Unity calls this when a joint on this GameObject breaks. Clearing puzzleKey and recording
    /// the time lets a new key attach once BreakInterval has passed.
    /// </summary>
    private void OnJointBreak(float breakForce)
    {
        OnKeyDeattached();

        timeSinceBreak = Time.time;
        puzzleKey = null;
    }

    void ClientSetKeyAttached(HawkNetReader reader, HawkRPCInfo info)
    {
        if(networkObject.IsServer())
        {
            return;
        }

        // The single boolean written by the server's SendRPC chooses between attach and detach.
        bool bKeyAttached = reader.ReadBoolean();
    
        if(bKeyAttached)
        {
            OnKeyAttached();
        }
        else
        {
            OnKeyDeattached();
        }
    }

    public bool IsKeyAttached()
    {
        return bAttached;
    }
}
