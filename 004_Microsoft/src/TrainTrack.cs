/*
 * Empty component that adds no state or behaviour beyond MonoBehaviour.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class TrainTrack : MonoBehaviour
{

}
