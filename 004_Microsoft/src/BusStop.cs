/*
 * Holds this bus stop's spawn point and, in the editor, marks it with a black unit wire cube
 * raised half a unit so the cube sits on the point.
 */
using HawkNetworking;
using UnityEngine;

public class BusStop : HawkNetworkBehaviour
{
    [SerializeField]
    private PlayerCharacterSpawnPoint spawnPoint;
    public PlayerCharacterSpawnPoint GetSpawnPoint(){ return spawnPoint; }
    private void OnDrawGizmos()
    {
        if (spawnPoint)
        {
            Gizmos.color = Color.black;
            Gizmos.DrawWireCube(spawnPoint.transform.position + Vector3.up*0.5f, Vector3.one);
        }
    }
}
