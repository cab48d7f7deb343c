/*
 * Picks a random NavMesh point within a radius of an animal; Vector3.zero means there was no
 * animal or no point was found.
 */
using UnityEngine;
using UnityEngine.AI;

public class RandomNavigationArea : NavigationArea
{
    public Vector3 RandomNavmeshLocation(Animal animal, float radius)
    {
        if (!animal) return Vector3.zero;
        
        Vector3 randomDirection = UnityEngine.Random.insideUnitSphere * radius;
        randomDirection += animal.transform.position;
        NavMeshHit navMeshHit;
        Vector3 finalPosition = Vector3.zero;
        // The area mask 1 samples only NavMesh area bit 0.
        if (NavMesh.SamplePosition(randomDirection, out navMeshHit, radius, 1))
        {
            finalPosition = navMeshHit.position;
        }

        return finalPosition;
    }
}
