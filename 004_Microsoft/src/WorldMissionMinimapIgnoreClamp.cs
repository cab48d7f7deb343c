using UnityEngine;

//Added to an object and it will behave in the minimap as if it's not clamped
public class WorldMissionMinimapIgnoreClamp : MonoBehaviour
{
    
}
