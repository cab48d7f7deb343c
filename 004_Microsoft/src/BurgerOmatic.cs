/*
 * Runs a networked burger machine as a state machine that only the server advances. TurnOn starts
 * a cycle from Idle. Each server FixedUpdate then moves to the next state once its door has
 * stopped or its timer has run out. Ingredients are pushed through the entry door by setting
 * rigidbody velocities. Every DynamicObject in the collector trigger is then read into piece
 * messages, destroyed, and replaced by one spawned ConstructedBurger, which waits for the cooking
 * animation and grows while being pushed out of the exit door. Every state change is broadcast as
 * a one-byte RPC, and ClientStateChanged plays the matching sounds, particles and animator
 * trigger.
 */
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ToolChunkSorter))]
public class BurgerOmatic : HawkNetworkBehaviour
{
    private const string Sound_OpenDoor = "event:/Objects/BurgerJob/Objects_BurgerCooker_DoorOpen"; 
    private const string Sound_CloseDoor = "event:/Objects/BurgerJob/Objects_BurgerCooker_DoorClosed";
    private const string Sound_Cooking = "event:/Objects/BurgerJob/Objects_BurgerCooker_Cooking";
    
    /// <summary>
    /// Durations are in seconds, compared against differences of Time.time; PullSpeed is the speed
    /// along the conveyor trigger's forward axis.
    /// </summary>
    private const float PullingTime = 4f;
    private const float SpittingTime = 4f;
    private const float PullSpeed = 5f;
    private const float GrowingTime = 3f;
    /// <summary>
    /// The spawned burger starts at one tenth of full size and is lerped up to 1 during
    /// SpittingBurger.
    /// </summary>
    private const float ConstructedBurgerStartScale = 0.1f;
    private const float ConstructedBurgerEndScale = 1f;

    /// <summary>
    /// States run in declaration order. Each member's numeric value is the byte sent by
    /// SetMachineState and cast back in ClientStateChanged, so reordering members changes what
    /// clients receive.
    /// </summary>
    private enum BurgerOmaticState
    {
        Idle,
        OpenIngredientsDoor,
        PullIngredients,
        CloseIngredientsDoor,
        CreateBurger,
        Wait,
        OpenBurgerDoor,
        SpittingBurger,
        CloseBurgerDoor
    }

    /// <summary>
    /// Id returned by RegisterRPC, used by SetMachineState to send the state byte.
    /// </summary>
    private byte RPC_CLIENT_STATE;
    
    public System.Action<ConstructedBurger> onBurgerCreated;

    /// <summary>
    /// Burger spawned in the last CreateBurger step; SpittingBurger scales it, and entering
    /// CloseBurgerDoor drops the reference.
    /// </summary>
    private ConstructedBurger previousBurger;
    
    [SerializeField]
    private ColliderTriggerDetection ingredientsConveyorEvent;
    [SerializeField]
    private ColliderTriggerDetection burgerConveyorEvent;
    [SerializeField]
    private ColliderTriggerDetection ingredientsCollectorEvent;
    [SerializeField]
    private BurgerOmaticDoor enterDoor;
    [SerializeField]
    private BurgerOmaticDoor exitDoor;
    [SerializeField]
    private ConstructedBurger constructedBurgerPrefab;
    [SerializeField]
    private Transform burgerSpawn;
    [SerializeField]
    private ParticleSystem cookingParticleSystem;

    /// <summary>
    /// Starts as Idle, the enum's zero value.
    /// </summary>
    private BurgerOmaticState currentState;

    /// <summary>
    /// Time.time stamp of the last state change. AnimationEnded also overwrites it, so Wait
    /// measures from whichever happened later.
    /// </summary>
    private float time;
    private Animator animator;
    /// <summary>
    /// Wait cannot finish while this is false; AnimationStarted and the CreateBurger RPC clear it,
    /// and AnimationEnded sets it.
    /// </summary>
    private bool bAnimationEnded;

    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
        // The animator stays off until the CreateBurger RPC enables it, and AnimationEnded
        // switches it off again.
        animator.enabled = false;

        // The doors are plain serializable objects, not components, so their Awake is called from
        // here to record their starting rotations.
        enterDoor?.Awake();
        exitDoor?.Awake();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_STATE = networkObject.RegisterRPC(ClientStateChanged);
    }
    
    /// <summary>
    /// Ignored unless both doors exist, neither is moving, and the machine is Idle, so calls during
    /// a running cycle do nothing.
    /// </summary>
    public void TurnOn()
    {
        if (enterDoor == null || exitDoor == null)
        {
            return;
        }
        
        if (enterDoor.IsMoving() || exitDoor.IsMoving())
        {
            return;
        }

        if (currentState != BurgerOmaticState.Idle)
        {
            return;
        }

        // SetMachineState also re-enables this component for any state but Idle, which resumes
        // FixedUpdate.
        SetMachineState(BurgerOmaticState.OpenIngredientsDoor);
    }

    void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }

        // Only the server drives the doors and the states; clients only react to the state RPC.
        if (!networkObject.IsServer())
        {
            return;
        }
        
        if (enterDoor == null || exitDoor == null)
        {
            return;
        }

        // Doors advance before the state checks, so a door that finishes on this tick counts as
        // stopped on the same tick.
        enterDoor.FixedUpdate();
        exitDoor.FixedUpdate();

        switch (currentState)
        {
            case BurgerOmaticState.OpenIngredientsDoor:
            {
                // SetDoorsOpen ignores the call while the door is moving or already open, so
                // calling it every tick starts the motion only once.
                enterDoor.SetDoorsOpen(true);
                if (!enterDoor.IsMoving() && enterDoor.IsOpen())
                {
                    SetMachineState(BurgerOmaticState.PullIngredients);
                }
            }
                break;
            case BurgerOmaticState.PullIngredients:
            {
                if (Time.time - time >= PullingTime)
                {
                    SetMachineState(BurgerOmaticState.CloseIngredientsDoor);
                }

                // The belt still runs on the tick that switches state, because the switch only
                // changes the state value.
                RunConveyorBelt(ingredientsConveyorEvent);
            }
                break;
            case BurgerOmaticState.CloseIngredientsDoor:
            {
                enterDoor.SetDoorsOpen(false);
                if (!enterDoor.IsMoving() && !enterDoor.IsOpen())
                {
                    SetMachineState(BurgerOmaticState.CreateBurger);
                }
            }
                break;
            case BurgerOmaticState.CreateBurger:
            {
                // If any of these references is missing, no burger is made, but the machine still
                // moves on to Wait.
                if (burgerSpawn && constructedBurgerPrefab && ingredientsCollectorEvent)
                {
                    //Collect ingredient rigidbodies inside the ingredients collector event
                    List<Collider> colliders = ingredientsCollectorEvent.GetOverlappingColliders();
                    // A rigidbody with several colliders would be listed once per collider, so
                    // bodies are de-duplicated before their objects are read and destroyed.
                    List<Rigidbody> ingredientRigidbodies = new List<Rigidbody>();
                    HawkMessageList<BurgerModularPieceMessage> pieceMessages = new HawkMessageList<BurgerModularPieceMessage>();

                    foreach (Collider colliderInstance in colliders)
                    {
                        if (colliderInstance && colliderInstance.attachedRigidbody)
                        {
                            if (!ingredientRigidbodies.Contains(colliderInstance.attachedRigidbody))
                            {
                                ingredientRigidbodies.Add(colliderInstance.attachedRigidbody);
                            }
                        }
                    }

                    //process ingredients and serialize their respective pieces, and destroy them.
                    foreach (Rigidbody ingredientRigidbodyInstance in ingredientRigidbodies)
                    {
                        // Bodies without a DynamicObject are left where they are and add nothing.
                        DynamicObject dynamicObject = ingredientRigidbodyInstance.GetComponent<DynamicObject>();
                        if (dynamicObject)
                        {
                            //Hamburger Modular Piece
                            BurgerModularPiece burgerModularPiece = dynamicObject.GetComponent<BurgerModularPiece>();
                            if (burgerModularPiece)
                            {
                                pieceMessages.Add(burgerModularPiece.GetBurgerModularPieceMessage());
                            }

                            //Constructed Burger are soft ingredients
                            ConstructedBurger constructedBurger = dynamicObject as ConstructedBurger;
                            if (constructedBurger)
                            {
                                // A burger fed back in adds its advance messages, which hold the
                                // pieces with the ingredient values shifted in ConstructBurger.
                                pieceMessages.AddRange(constructedBurger.GetAdvanceMessage());
                            }

                            // Every DynamicObject found is destroyed, including one that added no
                            // message.
                            dynamicObject.networkObject.Destroy();
                        }
                    }
                    
                    colliders.Clear();

                    //spawn a burger prefab, and serialize the client what was inside the colliders.
                    if (pieceMessages.Count > 0)
                    {
                        // Nothing spawns when no piece messages were gathered. The callback builds
                        // the burger from the collected list, shrinks it to the start scale,
                        // notifies onBurgerCreated and keeps it for the growth in SpittingBurger.
                        NetworkPrefab.SpawnNetworkPrefab(constructedBurgerPrefab.gameObject, 
                            delegate(HawkNetworkBehaviour burger)
                        {
                            ConstructedBurger constructedBurger = burger as ConstructedBurger;
                            if (constructedBurger)
                            {
                                constructedBurger.ConstructBurger(pieceMessages);
                                constructedBurger.transform.localScale = Vector3.one * ConstructedBurgerStartScale;
                                
                                onBurgerCreated?.Invoke(constructedBurger);
                                previousBurger = constructedBurger;
                            }
                        }, burgerSpawn.position, burgerSpawn.rotation);
                    }
                }

                // Reached on the same tick whatever was collected; from here the cooking animation
                // started by the CreateBurger RPC holds up Wait.
                SetMachineState(BurgerOmaticState.Wait);
            }
                break;
            case BurgerOmaticState.Wait:
            {
                // Example: if AnimationEnded runs 2 s after entering Wait, the exit door starts
                // opening 0.5 s after that call.
                if (Time.time - time >= 0.5f && bAnimationEnded)
                {
                    time = Time.time;
                    SetMachineState(BurgerOmaticState.OpenBurgerDoor);
                }   
            }
                break;
            case BurgerOmaticState.OpenBurgerDoor:
            {
                exitDoor.SetDoorsOpen(true);
                if (!exitDoor.IsMoving() && exitDoor.IsOpen())
                {
                    SetMachineState(BurgerOmaticState.SpittingBurger);    
                }
            }
                break;
            case BurgerOmaticState.SpittingBurger:
            {
                // Seconds since SpittingBurger was entered, because SetMachineState stamped time
                // on entry.
                float delta = Time.fixedTime - time;
                if (delta >= SpittingTime)
                {
                    SetMachineState(BurgerOmaticState.CloseBurgerDoor);
                }

                if (previousBurger)
                {
                    // Mathf.Lerp clamps its factor, so growth ends at GrowingTime. At delta 1.5
                    // the factor 0.5 gives scale 0.55, and from 3 s until the 4 s exit the scale
                    // stays 1.
                    float progression = delta / GrowingTime;
                    previousBurger.transform.localScale = Vector3.one * Mathf.Lerp(ConstructedBurgerStartScale,
                        ConstructedBurgerEndScale, progression);
                }

                RunConveyorBelt(burgerConveyorEvent);    
            }
                break;
            case BurgerOmaticState.CloseBurgerDoor:
            {
                exitDoor.SetDoorsOpen(false);
                if (!exitDoor.IsMoving() && !exitDoor.IsOpen())
                {
                    SetMachineState(BurgerOmaticState.Idle);
                }    
            }
                break;
        }
    }

    /// <summary>
    /// Clears the flag so Wait holds until AnimationEnded is called.
    /// </summary>
    public void AnimationStarted()
    {
        bAnimationEnded = false;
    }

    public void AnimationEnded()
    {
        // Restamps time so Wait's 0.5 s delay counts from the end of the animation.
        time = Time.time;
        bAnimationEnded = true;

        if (cookingParticleSystem)
        {
            cookingParticleSystem.Stop();
        }
        
        if (animator)
        {
            animator.enabled = false;   
        }
    }

    /// <summary>
    /// Reused by RunConveyorBelt on every tick so that no new list is allocated.
    /// </summary>
    private List<Rigidbody> pullingNonAlloc = new List<Rigidbody>(10);

    /// <summary>
    /// Moves every rigidbody inside the given trigger along the trigger's forward axis at
    /// PullSpeed; a missing trigger does nothing.
    /// </summary>
    void RunConveyorBelt(ColliderTriggerDetection conveyorEvent)
    {
        if (!conveyorEvent)
        {
            return;
        }

        //pull objects forward
        List<Collider> conveyorColliders = conveyorEvent.GetOverlappingColliders();
        pullingNonAlloc.Clear();

        foreach (Collider colliderInstance in conveyorColliders)
        {
            if (colliderInstance)
            {
                Rigidbody rigidbodyInstance = colliderInstance.attachedRigidbody;
                if (rigidbodyInstance && !pullingNonAlloc.Contains(rigidbodyInstance))
                {
                    pullingNonAlloc.Add(rigidbodyInstance);
                }
            }
        }

        foreach (Rigidbody rigidbodyInstance in pullingNonAlloc)
        {
            // Only the horizontal velocity is replaced; the body keeps its own vertical velocity
            // so it still falls. Example: forward (0,0,1) and body velocity (2,-3,0) give
            // (0,-3,5).
            Vector3 velocity = conveyorEvent.transform.forward * PullSpeed;
            velocity.y = rigidbodyInstance.velocity.y;
            rigidbodyInstance.velocity = velocity;
        }
    }
    
    /// <summary>
    /// Asking for the current state returns early, so no RPC is sent and the timer isn't reset.
    /// </summary>
    void SetMachineState(BurgerOmaticState state)
    {
        if (currentState == state)
        {
            return;
        }

        // Idle disables the behaviour, which stops FixedUpdate until TurnOn runs.
        enabled = state != BurgerOmaticState.Idle;

        if (state == BurgerOmaticState.CloseBurgerDoor)
        {
            // Dropping the reference stops SpittingBurger's growth code from touching the burger
            // after it has left.
            previousBurger = null;
        }
        
        // Every state's timer measures from this stamp.
        time = Time.time;
        currentState = state;
        networkObject.SendRPC(RPC_CLIENT_STATE, RPCRecievers.All, (byte)currentState);
    }
    
    void ClientStateChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        // The byte is cast straight back to the enum, so sender and receiver depend on the same
        // member order.
        BurgerOmaticState serverSent = (BurgerOmaticState)reader.ReadByte();

        // Idle, PullIngredients, Wait and SpittingBurger have no effect on clients.
        switch (serverSent)
        {
            case BurgerOmaticState.OpenIngredientsDoor:
            {
                RuntimeManager.PlayOneShotAttached(Sound_CloseDoor, gameObject);
            }
                break;
            case BurgerOmaticState.CloseIngredientsDoor:
            {
                RuntimeManager.PlayOneShotAttached(Sound_OpenDoor, gameObject);
            }
                break;
            case BurgerOmaticState.CreateBurger:
            {
                if (animator)
                {
                    animator.enabled = true;
                    bAnimationEnded = false;
                    animator.SetTrigger("tCreating");
                    // Updating with zero time makes the animator apply the trigger at once instead
                    // of on its next regular update.
                    animator.Update(0f);
                }

                if (cookingParticleSystem)
                {
                    cookingParticleSystem.Play();
                }
                
                RuntimeManager.PlayOneShotAttached(Sound_Cooking, gameObject);
            }
                break;
            case BurgerOmaticState.CloseBurgerDoor:
            {
                RuntimeManager.PlayOneShotAttached(Sound_CloseDoor, gameObject);
            }
                break;
            case BurgerOmaticState.OpenBurgerDoor:
            {
                RuntimeManager.PlayOneShotAttached(Sound_OpenDoor, gameObject);

            }
                break;
        }
    }
}
