/*
 * Pushes each bowling ball in contact with the lane along the lane's forward direction with a
 * constant acceleration of 3 units per second squared, whatever the ball's mass. Balls join the
 * list on collision enter and leave it on collision exit.
 */
using System.Collections.Generic;
using UnityEngine;

public class BowlingLanes : MonoBehaviour
{
    private const float BallSpeed = 3f;
    private List<BowlingBall> bowlingBalls = new List<BowlingBall>();

    private void FixedUpdate()
    {
        for(int i=0; i<bowlingBalls.Count; ++i)
        {
            BowlingBall ball = bowlingBalls[i];
            // Destroyed balls still in the list are skipped.
            if (ball)
            {
                Rigidbody rigidbody = ball.GetRigidbody();
                if(rigidbody)
                {
                    rigidbody.AddForce(transform.forward * BallSpeed, ForceMode.Acceleration);
                }
            }
        }
    }
    private void OnCollisionEnter(Collision collision)
    {
        BowlingBall bowlingBall = collision.gameObject.GetComponent<BowlingBall>();
        if (bowlingBall)
        {
            bowlingBalls.Add(bowlingBall);
        }
    }
    private void OnCollisionExit(Collision collision)
    {
        BowlingBall bowlingBall = collision.gameObject.GetComponent<BowlingBall>();
        if (bowlingBall)
        {
            bowlingBalls.Remove(bowlingBall);
        }
    }
}
