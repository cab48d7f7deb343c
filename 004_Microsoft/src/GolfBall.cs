using UnityEngine;

/// <summary>
/// A simple class used as marker to identify golf balls.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(GrabStat))]
public class GolfBall : MonoBehaviour
{
}
