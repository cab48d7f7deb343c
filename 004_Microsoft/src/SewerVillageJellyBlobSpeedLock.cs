/*
 * Marker component, one per jelly blob a player is inside, used to count overlaps.
 */
using UnityEngine;

public class SewerVillageJellyBlobSpeedLock : MonoBehaviour
{
    
}
