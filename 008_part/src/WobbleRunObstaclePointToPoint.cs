/*
 * Moves rigidbodies back and forth along chains of points on the server while the obstacle is
 * enabled. A coroutine steps every entry after each physics step. Each entry moves its rigidbody
 * toward the current point with MovePosition and walks the index forward to the last point, then
 * back to the first.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class WobbleRunObstaclePointToPointData
{
    public Rigidbody rigidbody;
    public Transform[] points;
    /// <summary>
    /// Distance moved per physics step, not per second.
    /// </summary>
    public float speed = 5.0f;

    private bool bForward = true;
    private int currentPointIndex = 0;

    public void FixedUpdate()
    {
        // Bouncing at the ends: with 3 points, passing index 2 gives 3, which resets to 1 going
        // backward; passing index 0 gives -1, which resets to 1 going forward.
        if(currentPointIndex < 0)
        {
            currentPointIndex = 1;
            bForward = true;
        }
        else if(currentPointIndex >= points.Length)
        { 
            currentPointIndex = points.Length - 2;
            bForward = false;
        }

        Vector3 targetPoint = points[currentPointIndex].position;
        Vector3 rigidBodyCurPos = rigidbody.position;
        Vector3 rigidBodyCurPosToTargetPos = targetPoint - rigidBodyCurPos;
        float distance = rigidBodyCurPosToTargetPos.magnitude;
        Vector3 dir = rigidBodyCurPosToTargetPos.normalized;

        // Within one step of the target, the body lands exactly on it and the index advances;
        // otherwise it moves speed units closer.
        if (distance <= speed)
        {
            rigidBodyCurPos += dir * distance;
            if (bForward)
            {
                currentPointIndex++;
            }
            else
            {
                currentPointIndex--;
            }
        }
        else
        {
            rigidBodyCurPos += dir * speed;
        }

        rigidbody.MovePosition(rigidBodyCurPos);
    }
}

public class WobbleRunObstaclePointToPoint : WobbleRunObstacle
{
    [SerializeField] private WobbleRunObstaclePointToPointData[] pointsData;

    private Coroutine pointUpdateCoroutine = null;

    protected override void OnObstacleEnabled()
    {
        base.OnObstacleEnabled();

        if (pointUpdateCoroutine != null)
        {
            StopCoroutine(pointUpdateCoroutine);
        }

        if (networkObject.IsServer())
        {
            pointUpdateCoroutine = StartCoroutine(PointUpdateCoroutine());
        }
    }

    protected override void OnObstacleDisabled()
    {
        base.OnObstacleDisabled();

        if (pointUpdateCoroutine != null)
        {
            StopCoroutine(pointUpdateCoroutine);
        }
    }
    
    IEnumerator PointUpdateCoroutine()
    {
        var fixedUpdate = new WaitForFixedUpdate();

        while (true)
        {
            yield return fixedUpdate;

            for (int i = 0; i < pointsData.Length; i++)
            {
                pointsData[i].FixedUpdate();
            }
        }
    }
}
