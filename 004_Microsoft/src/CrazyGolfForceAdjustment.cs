/*
 * Steers golf balls that enter a trigger along a chain of waypoints. A ball qualifies when nobody
 * holds it, it enters colliderTrigger moving within allowedAngle of the trigger's forward
 * direction, and its speed is between minVelocity and maxVelocity. Its Rigidbody is then added to
 * activeBodies, and a coroutine pushes it toward each child of pointParent in order, once per
 * physics step. The body leaves the list when the path ends, when the body is destroyed, or when
 * any waypoint takes two seconds or more to reach.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class CrazyGolfForceAdjustment : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Compared with the result of Vector3.Angle, which is in degrees from 0 to 180. The default of
    /// 90 rejects any ball whose velocity points back against the trigger's forward direction.
    /// </summary>
    [SerializeField]
    private float allowedAngle = 90f;
    
    [SerializeField]
    private float minVelocity = 10f;

    [SerializeField]
    private float maxVelocity = 50f;

    /// <summary>
    /// Despite the name, this is the force magnitude passed to AddForce on every physics step in
    /// UpdateObject.
    /// </summary>
    [SerializeField]
    private float adjustedVelocity = 60f;

    [SerializeField]
    private ColliderTriggerEvent colliderTrigger;

    [SerializeField]
    private Transform pointParent;

    /// <summary>
    /// Bodies that are being steered right now. A ball that re-enters before its path finishes does
    /// not get a second coroutine.
    /// </summary>
    private List<Rigidbody> activeBodies = new List<Rigidbody>();

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        if(colliderTrigger)
        {
            colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent arg0, Collider collider)
    {
        var golfClub = collider.GetComponentElseParent<GolfBall>();
        if (golfClub)
        {
            // Balls that any player is holding are skipped.
            if(golfClub.GetComponent<GrabStat>().IsPlayersGrabbing()){
                return;
            }
            
            var rigidbody = golfClub.GetComponent<Rigidbody>();
            if(!rigidbody)
            {
                return;
            }
            
            var velocity = rigidbody.velocity;
            // Ball is not moving in the direction of the collider, ignore it
            var angle = Vector3.Angle(velocity.normalized, colliderTrigger.transform.forward);
            if(angle > allowedAngle || angle < 0f){
                return;
            }

            // With the defaults, a ball at 30 units per second passes, while one at 8 or at 55 is
            // ignored.
            var velocityMag = velocity.magnitude;
            if(velocityMag < minVelocity)
            {
                return;
            }
            
            // If the magnitude of the velocity is too high, its gonna bonk right through...
            if(velocityMag > maxVelocity){
                return;
            }
            
            if(activeBodies.Contains(rigidbody)){
                return;
            }
            
            activeBodies.Add(rigidbody);
            StartCoroutine(UpdateObject(rigidbody));
        }
    }

    private IEnumerator UpdateObject(Rigidbody rigidbody)
    {
        if (!pointParent)
        {
            yield break;
        }

        int index = 0;
        var numChildren = pointParent.childCount;
        var velocityMag = adjustedVelocity;
        var delay = new WaitForFixedUpdate();
        // Walks the waypoints in child order and stops early if the body has been destroyed.
        while (rigidbody && index < numChildren)
        {
            var targetPosition = pointParent.GetChild(index).position;
            var time = Time.time;
            while (true)
            {
                yield return delay;
            
                if (!rigidbody)
                {
                    break;
                }

                var dist = Vector3.Distance(targetPosition, rigidbody.position);
                // Being within 2 units counts as reaching the waypoint, and the outer loop then
                // targets the next child.
                if (dist <= 2f)
                {
                    break;
                }

                // If a waypoint is not reached within 2 seconds of targeting it, the whole path is
                // abandoned and the body is freed so a later trigger can take it again.
                if (Time.time - time >= 2f)
                {
                    activeBodies.Remove(rigidbody);
                    yield break;
                }
            
                // Only the direction of the offset is used, so the push always has size
                // adjustedVelocity in ForceMode.Force (60 by default), no matter how far away the
                // waypoint is.
                rigidbody.AddForce((targetPosition - rigidbody.position).normalized * velocityMag);
            }
            
            index++;
        }
        
        // Runs after the last waypoint, or after the body was destroyed mid-path.
        activeBodies.Remove(rigidbody);
    }

    private void OnDrawGizmos()
    {
        if (!colliderTrigger)
        {
            return;
        }

        // Facing direction
        Vector3 origin = colliderTrigger.transform.position;
        
        // Draws two unit-length lines from the trigger origin, turned half of allowedAngle to
        // either side of forward around the trigger's up axis.
        float halfAngle = allowedAngle * 0.5f;
        Vector3 a = origin + Quaternion.AngleAxis(halfAngle, colliderTrigger.transform.up) * colliderTrigger.transform.forward;
        Vector3 b = origin + Quaternion.AngleAxis(-halfAngle, colliderTrigger.transform.up) * colliderTrigger.transform.forward;

        Gizmos.color = Color.blue;
        Gizmos.DrawLine(origin, a);
        Gizmos.DrawLine(origin, b);

        if (pointParent && pointParent.childCount > 0)
        {
            // Path direction between each point level
            Gizmos.color = Color.cyan;
            // Starts at the first child, so the first line drawn has zero length and each later
            // line joins a waypoint to the one before it.
            var lastPoint = pointParent.GetChild(0).position;
            foreach (Transform child in pointParent)
            {
                Gizmos.DrawLine(lastPoint, child.position);
                lastPoint = child.position;
            }
        }
    }
}
