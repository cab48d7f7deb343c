/*
 * One point in a doubly linked track chain. It keeps references to the next and previous nodes and
 * stations, and caches its position and rotation in Awake. It can test whether a position has
 * reached it and can snap a rigidbody onto itself. The train-part-reached hook invokes an event
 * that other code can subscribe to.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class TrainTrackNode : MonoBehaviour
{
    private const float ApproximatelyDistance = 0.5f;

    [SerializeField] private TrainTrackNode nextNode;
    [SerializeField] private TrainTrackNode previousNode;

    [SerializeField] private TrainTrackStationNode nextStation;
    [SerializeField] private TrainTrackStationNode previousStation;

    public delegate void TrainPartDelegate(PlayerTrain playerTrain, TrainPart trainPart);
    public TrainPartDelegate onTrainPartReachedNode;

    private Vector3 position;
    private Quaternion rotation;

    private void Awake()
    {
        // Position and rotation are cached once here; later transform changes do not affect
        // GetPosition, GetRotation or IsApproximatelyThere.
        position = transform.position;
        rotation = transform.rotation;
    }

    // virtual
    public virtual void OnTrainPartReachedNode(PlayerTrain playerTrain, TrainPart trainPart)
    {
        onTrainPartReachedNode?.Invoke(playerTrain, trainPart);
    }

    public TrainTrackNode GetNode(int direction)
    {
        // The sign of direction picks the link: positive values return nextNode, negative values
        // return previousNode and zero returns null.
        if (direction == 0)
        {
            return null;
        }
        else if (direction >= 1)
        {
            return nextNode;
        }
        else if (direction <= -1)
        {
            return previousNode;
        }

        return null;
    }

    public void SetNextNode(TrainTrackNode nextNode)
    {
        this.nextNode = nextNode;
        if (nextNode)
        {
            // Turns this node to face the next one so its rotation points along the track; the
            // cached rotation is not updated.
            transform.LookAt(nextNode.transform);
        }
    }

    public void SetPreviousNode(TrainTrackNode previousNode)
    {
        this.previousNode = previousNode;
    }

    public void SetNextStation(TrainTrackStationNode stationNode)
    {
        this.nextStation = stationNode;
    }

    public void SetPreviousStation(TrainTrackStationNode stationNode)
    {
        this.previousStation = stationNode;
    }

    // Checks if the provided position (should be rigidbody position usually)
    // is in the ballpark of this nodes position
    public bool IsApproximatelyThere(Vector3 position)
    {
        // Compares the squared distance with 0.5, so the reach radius is about 0.71 units; a point
        // 0.6 units away counts, and one 0.8 units away does not.
        bool bReachedNode = (this.position - position).sqrMagnitude <= ApproximatelyDistance;
        return bReachedNode;
    }

    public void PlaceRigidbodyOnNode(Rigidbody rigidbody)
    {
        if (!rigidbody) return;
        // Sets both the rigidbody and its transform from the live transform, so the physics body
        // and the transform agree at once.
        rigidbody.position = transform.position;
        rigidbody.rotation = transform.rotation;
        rigidbody.transform.SetPositionAndRotation(transform.position, transform.rotation);
    }


    // Getters
    public Vector3 GetPosition()
    {
        return position;
    }

    public Quaternion GetRotation()
    {
        return rotation;
    }

    public TrainTrackNode GetNextNode()
    { 
        return nextNode;
    }

    public TrainTrackNode GetPreviousNode()
    {
        return previousNode;
    }

    public TrainTrackStationNode GetNextStationNode()
    {
        return nextStation;
    }

    public TrainTrackStationNode GetPreviousStationNode()
    {
        return previousStation;
    }


    protected virtual void OnDrawGizmos()
    {
        // Draws a yellow cube at the node and a green line to the next node in the editor.
        Gizmos.color = Color.yellow;
        Gizmos.DrawCube(transform.position, Vector3.one);
        Gizmos.color = Color.green;
        if (nextNode) Gizmos.DrawLine(transform.position, nextNode.transform.position);
    }
}
