/*
 * Runs a roller coaster on the server. The carts wait at the start node until riders have been
 * aboard for 1.5 seconds in a row. Then each cart follows the node chain at a speed that eases
 * toward the target of the lead cart's node, until the lead cart returns to the start. Only the
 * moving flag goes over the network, sent by RPC whenever it changes. Every peer passes the
 * received flag and the first cart's rigidbody to the sound component.
 */
using UnityEngine;

using HawkNetworking;

[RequireComponent(typeof(HawkTransformSync))]
[RequireComponent(typeof(ToolChunkSorter))]
[RequireComponent(typeof(RollerCoasterCartsSound))]
[DisallowMultipleComponent]
public class RollerCoasterCarts : HawkNetworkBehaviour
{
    private const float RideWaitTime = 1.5f;

    private byte RPC_CLIENT_ROLLER_COASTER_UPDATE;

    [SerializeField]
    private Rigidbody[] cartRigidbodies = default;

    private bool bRideMoving;
    private RollerCoasterCartPart[] cartParts = default;
    private float currentTime;
    private float currentSpeed;
    private RollerCoasterRide ride;
    private RollerCoasterNode startNode;

    private RollerCoasterCartsSound coasterSound;

    private RollerCoasterUpdate coasterUpdate;

    protected override void Awake()
    {
        base.Awake();
        coasterSound = GetComponent<RollerCoasterCartsSound>();
        // One part per rigidbody; entries stay null when no ride or start node is found.
        cartParts = new RollerCoasterCartPart[cartRigidbodies.Length];
        // The ride is the first collider within 5 units whose object or parent has a
        // RollerCoasterRide.
        var colliders = Physics.OverlapSphere(transform.position, 5f);
        foreach (var col in colliders)
        {
            ride = col.GetComponentElseParent<RollerCoasterRide>();
            if (ride)
            {
                break;
            }
        }
        if (ride)
        {
            startNode = ride.GetStartNode();
            if (startNode)
            {
                for (int i = 0; i < cartRigidbodies.Length; i++)
                {
                    // Each part starts with both its current and previous node set to the start
                    // node.
                    cartParts[i] = new RollerCoasterCartPart(cartRigidbodies[i], startNode, startNode, cartRigidbodies[i].gameObject.GetComponent<ActionEnterExitInteract>());
                }
            }
        }
        // Starting point for the boarding wait timer.
        currentTime = Time.time;
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ROLLER_COASTER_UPDATE = networkObject.RegisterRPC(ClientRollerCoasterUpdate);
    }

    private void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }
        if (networkObject.IsServer())
        {
            if (bRideMoving)
            {
                SimulateRide();
            }
            else
            {
                // With no riders the timer resets every step. A rider who boards at t = 10.0
                // starts the ride at t = 11.5, provided riders stay aboard the whole time.
                if (HasDrivers())
                {
                    if ((Time.time - currentTime) >= RideWaitTime)
                    {
                        bRideMoving = true;
                    }
                }
                else
                {
                    currentTime = Time.time;
                }
            }
            // Called on every server step, but it sends only when the flag changed.
            ServerSendCoasterUpdate();
        }
        if (coasterSound)
        {
            if (cartParts.Length > 0 && cartParts[0] != null)
            {
                // Sound reads the networked copy, so the server and the clients use the same
                // value.
                coasterSound.SetMoving(coasterUpdate.bMoving, cartParts[0].rigidbody);
            }
        }
    }

    private void ServerSendCoasterUpdate()
    {
        if (coasterUpdate.bMoving != bRideMoving)
        {
            coasterUpdate.bMoving = bRideMoving;
            networkObject.SendRPC(RPC_CLIENT_ROLLER_COASTER_UPDATE, true, RPCRecievers.All, coasterUpdate.SerializeNonAlloc());
        }
    }

    private void SimulateRide()
    {
        if (!bRideMoving)
        {
            return;
        }
        if (cartParts.Length == 0)
        {
            return;
        }
        if (cartRigidbodies.Length == 0)
        {
            return;
        }
        var firstCart = cartParts[0];
        // When the lead cart is back within 0.5 units of the start node, the ride stops and the
        // timer and speed reset. Carts still move once in this step, at a speed eased up from
        // zero.
        if (IsFirstCartAtStartNode())
        {
            currentTime = Time.time;
            bRideMoving = false;
            currentSpeed = 0;
        }
        if (firstCart != null)
        {
            // Lerp with t = fixedDeltaTime eases toward the lead node's speed. For example, with a
            // step of 0.02 and a target of 10, the speed goes from 0 to 0.2. Every cart moves the
            // same distance, which keeps their spacing.
            currentSpeed = Mathf.Lerp(currentSpeed, firstCart.currentNode.GetSpeed(), Time.fixedDeltaTime);
            var step = (currentSpeed * Time.fixedDeltaTime);
            foreach (var cart in cartParts)
            {
                SimulateRollerCoasterCartPart(cart, step);
            }
        }
    }

    /// <summary>
    /// Advances to the next node when the cart is at its current node, or when the way to that node
    /// turns more than about 26 degrees (dot below 0.9) from the segment's direction. It then
    /// recurses with the same step, and stops when a node is missing.
    /// </summary>
    private void SimulateRollerCoasterCartPart(RollerCoasterCartPart part, float step)
    {
        if (!part.currentNode || !part.rigidbody)
        {
            return;
        }
        // direction1 points from the cart to its target node, and direction2 is the segment from
        // the previous node to the current one.
        Vector3 direction1 = (part.currentNode.transform.position - part.rigidbody.position).normalized;
        Vector3 direction2 = direction1;
        if (part.currentNode != part.previousNode)
        {
            direction2 = (part.currentNode.transform.position - part.previousNode.transform.position).normalized;
        }
        if (part.IsAtCurrentNode() || Vector3.Dot(direction2, direction1) < 0.9f)
        {
            part.previousNode = part.currentNode;
            part.currentNode = part.currentNode.GetNextNode();
            SimulateRollerCoasterCartPart(part, step);
        }
        else
        {
            if (part.currentNode)
            {
                part.rigidbody.MovePosition(part.rigidbody.position + direction1 * step);
                // The slerp factor is the step distance, so faster carts turn faster;
                // Quaternion.Slerp clamps the factor to 1.
                part.rigidbody.MoveRotation(Quaternion.Slerp(part.rigidbody.rotation, part.currentNode.transform.rotation, step));
            }
        }
    }

    private bool IsFirstCartAtStartNode()
    {
        if (cartParts.Length == 0)
        {
            // With no parts, the ride counts as being at the start.
            return true;
        }
        var firstPart = cartParts[0];
        return firstPart != null && startNode != null && firstPart.currentNode == startNode && startNode.IsApproximatelyThere(firstPart.rigidbody.position);
    }

    // Client
    private void ClientRollerCoasterUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        // Clients replace their copy with the deserialized state; the server updates its copy in
        // ServerSendCoasterUpdate.
        coasterUpdate = coasterUpdate.Deserialize(reader.ReadBytesAndSize());
    }

    // Getters
    public RollerCoasterCartPart[] GetCartParts()
    {
        return cartParts;
    }

    public bool HasDrivers()
    {
        if (cartParts != null)
        {
            foreach (var part in cartParts)
            {
                if (part != null && part.HasDriver())
                {
                    return true;
                }
            }
        }
        return false;
    }
}
