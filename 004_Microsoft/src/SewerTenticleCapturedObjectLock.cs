/*
 * Marker added to grabbed objects so the tentacle's target search skips them.
 */
using UnityEngine;

public class SewerTenticleCapturedObjectLock : MonoBehaviour
{
    
}
