/*
 * Empty marker component that TennisRacket collisions look for to recognise a ball.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class TennisBall : MonoBehaviour
{

}
