/*
 * On the server, reacts to non-trigger colliders entering this trigger. Player characters are
 * killed. Vehicles and dynamic objects are either destroyed over the network or dropped back onto
 * the ground above where they are. previousCheck and time keep one object with several colliders
 * from being handled more than once in quick succession.
 */
using UnityEngine;
using HawkNetworking;
using UnityEngine.Serialization;

public class UndermapTrigger : MonoBehaviour
{
    private HawkNetworkBehaviour previousCheck;
    private float time = 0f;

    private void OnTriggerEnter(Collider other)
    {
        if (!HawkNetworkManager.DefaultInstance.IsServer() || other.isTrigger)
        {
            return;
        }

        HawkNetworkBehaviour targetNetworkBehaviour = other.GetComponentElseParent<HawkNetworkBehaviour>();  
        if (targetNetworkBehaviour != null)
        {
            // The same behaviour hitting again within 0.2 seconds is ignored; for example,
            // entering at 5.0 and again at 5.1 gives 0.1, so it returns.
            if (previousCheck == targetNetworkBehaviour)
            {
                if (Time.time - time <= 0.2f)
                    return;
            }

            previousCheck = targetNetworkBehaviour;
            time = Time.time;
            if (targetNetworkBehaviour.networkObject != null)
            {
                if (targetNetworkBehaviour is PlayerCharacter)
                {
                    PlayerCharacter player = targetNetworkBehaviour as PlayerCharacter;
                    if (!player)
                    {
                        return;
                    }
                    player.Kill(0f);
                }
                else if (targetNetworkBehaviour is PlayerVehicle || targetNetworkBehaviour is DynamicObject)
                {
                    WorldDynamicObject dynamicObject = targetNetworkBehaviour.GetComponent<WorldDynamicObject>();
                    // Objects with a WorldDynamicObject are destroyed unless they move scene on
                    // chunk change and are not the original; all others are recovered below.
                    if (dynamicObject && (!dynamicObject.IsMoveSceneOnChunkChanged() || dynamicObject.IsOrignalObject()))
                    {
                        targetNetworkBehaviour.networkObject.Destroy();
                        return;
                    }

                    int layerMask = LayerMask.GetMask("Terrain", "World", "WorldLarge", "Default", "Vehicle", "DynamicObject");
                    Rigidbody[] rigidbodies = targetNetworkBehaviour.GetComponentsInChildren<Rigidbody>();
                    if (rigidbodies.Length == 0)
                    {
                        return;
                    }

                    Vector3 raycastPos = rigidbodies[0].position;
                    // The ray starts at y 10000 directly over the first rigidbody and goes
                    // straight down, so it finds the highest surface on the listed layers,
                    // ignoring triggers.
                    raycastPos.y = 10000;
                    if (Physics.Raycast(raycastPos, Vector3.down, out RaycastHit hit, float.MaxValue, layerMask, QueryTriggerInteraction.Ignore))
                    {
                        Collider[] colliders = rigidbodies[0].GetComponentsInChildren<Collider>();
                        if (colliders.Length != 0)
                        {
                            // The bounds start from the first collider even when it is a trigger;
                            // later colliders are added only when they are not triggers.
                            Bounds bounds = colliders[0].bounds;
                            for (int i = 1; i < colliders.Length; i++)
                            {
                                if (!colliders[i].isTrigger)
                                {
                                    bounds.Encapsulate(colliders[i].bounds);
                                }
                            }

                            // Clears linear and angular velocity on every rigidbody, so the object
                            // does not keep its falling speed after being moved.
                            for (int i = 0; i < rigidbodies.Length; i++)
                            {
                                rigidbodies[i].velocity = Vector3.zero;
                                rigidbodies[i].angularVelocity = Vector3.zero;
                            }

                            // Only the first rigidbody's transform is moved, to the hit point plus
                            // the full bounds height; a hit at y 12 with bounds 2 tall gives y 14.
                            rigidbodies[0].transform.position = hit.point + new Vector3(0, bounds.size.y, 0);
                        }
                    }
                }
            }
        }
    }
}
