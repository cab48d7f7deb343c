/*
 * Acts as a floor button that a MovingBlockPuzzlePiece presses by being pushed close to a pivot
 * point. A trigger volume tracks one candidate block, and the server checks its distance every
 * frame. On a press the block is released from any grabbers, frozen and snapped onto the pivot.
 * The press then starts a local sink animation, plays a sound and fires onButtonPressed. The
 * server relays the press to the other peers, which run the same animation, sound and event
 * without touching the block. A button presses once and never resets.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class ButtonBlockPuzzlePiece : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_BUTTON_PRESSED;

    [SerializeField]
    private Transform movingBlockPivot;

    [SerializeField]
    private ColliderTriggerEvent movingBlockTrigger;

    [SerializeField]
    private Vector3 pressedOffset = Vector3.down * 0.1f;

    [SerializeField]
    private float animationSpeed = 1f;

    [SerializeField, EventRef]
    private string floorButtonSound = "event:/Objects/Objects_PuzzleJungleComplete";

    [SerializeField]
    private UnityEvent onButtonPressed;

    /// <summary>
    /// Only the first block to enter the trigger is tracked, and it is cleared only when that same
    /// block leaves.
    /// </summary>
    private MovingBlockPuzzlePiece activeMovingBlock;

    private bool bMoving;
    private bool bPressed;
    private Vector3 orignalPosition;
    private Vector3 closedPosition;
    private float time;

    protected override void Awake()
    {
        base.Awake();

        if (movingBlockTrigger)
        {
            movingBlockTrigger.onTriggerEnter.AddListener(OnMovingBlockEnterTrigger);
            movingBlockTrigger.onTriggerExit.AddListener(OnMovingBlockExitTrigger);
        }

        orignalPosition = transform.position;
        closedPosition = orignalPosition + transform.TransformVector(pressedOffset);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_BUTTON_PRESSED = networkObject.RegisterRPC(ClientButtonPressed);
    }

    private void Update()
    {
        if (networkObject == null)
        {
            return;
        }

        if (!bMoving)
        {
            // Detection runs only on the server and only before the first press; clients learn of
            // presses through the RPC.
            if (!bPressed && networkObject.IsServer() && movingBlockPivot && activeMovingBlock)
            {
                var distance = Vector3.Distance(movingBlockPivot.position, activeMovingBlock.transform.position);
                if (distance <= 0.5f)
                {
                    OnButtonPressed(activeMovingBlock);
                }
            }
        }
        else
        {
            // time climbs from 0 to 1 at animationSpeed per second, so a speed of 2 finishes the
            // sink in half a second; Lerp clamps anything past 1.
            time += Time.deltaTime * animationSpeed;
            transform.position = Vector3.Lerp(orignalPosition, closedPosition, time);
            if (time >= 1f)
            {
                bMoving = false;
            }
        }
    }

    private void OnButtonPressed(MovingBlockPuzzlePiece puzzlePiece)
    {
        if (!puzzlePiece)
        {
            return;
        }

        var grabStat = puzzlePiece.GetComponent<GrabStat>();
        if (grabStat)
        {
            grabStat.ForceUngrabAll();
        }

        puzzlePiece.SetIsKinematic(true);
        puzzlePiece.Lock();
        puzzlePiece.transform.position = movingBlockPivot.position;
        OnButtonPressed_Internal();
    }

    private void OnButtonPressed_Internal()
    {
        bPressed = true;
        bMoving = true;
        time = 0f;

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_BUTTON_PRESSED, true, RPCRecievers.Others);
        }

        RuntimeManager.PlayOneShot(floorButtonSound, transform.position);

        onButtonPressed?.Invoke();
    }

    private void OnMovingBlockEnterTrigger(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (activeMovingBlock)
        {
            return;
        }

        activeMovingBlock = collider.GetComponentElseParent<MovingBlockPuzzlePiece>();
    }

    private void OnMovingBlockExitTrigger(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        var puzzlePiece = collider.GetComponentElseParent<MovingBlockPuzzlePiece>();
        if (puzzlePiece == activeMovingBlock)
        {
            activeMovingBlock = null;
        }
    }

    private void ClientButtonPressed(HawkNetReader reader, HawkRPCInfo info)
    {
        OnButtonPressed_Internal();
    }
}
