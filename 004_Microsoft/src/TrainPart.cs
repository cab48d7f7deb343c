/*
 * Holds one rigidbody of a train together with its connector and the track node it is tied to. The
 * constructor makes the body kinematic and interpolated and records its start position as the
 * track position. IsAtCurrentNode is false when either the body or the node is missing.
 */
using System;
using UnityEngine;

[Serializable]
public class TrainPart
{
    public Rigidbody rigidbody;
    public TrainTrackNode currentNode;
    public PlayerTrainConnector connector;
    public Vector3 currentTrackPosition;

    public TrainPart(PlayerTrainConnector connector, Rigidbody rigidbody, TrainTrackNode currentNode)
    {
        this.connector = connector;
        this.rigidbody = rigidbody;
        this.currentNode = currentNode;
        
        if (rigidbody)
        {
            currentTrackPosition = rigidbody.transform.position;
            rigidbody.isKinematic = true;
            rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
        }
    }

    public bool IsAtCurrentNode()
    {
        if (!rigidbody || !currentNode)
        {
            return false;
        }
        
        return currentNode.IsApproximatelyThere(rigidbody.position);
    }
}
