/*
 * Marker component; its presence stops DynamicObject from playing a water splash.
 */
using UnityEngine;

public class DynamicObjectDisableWaterSplash : MonoBehaviour
{
    
}
