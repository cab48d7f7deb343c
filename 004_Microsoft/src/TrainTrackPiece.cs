using UnityEngine;

/// <summary>
/// Marker component with no fields or behaviour of its own.
/// </summary>
public class TrainTrackPiece : MonoBehaviour
{

}
