/*
 * True unless some listed object is both present and active in the hierarchy.
 */
using UnityEngine;

public class PredicateGameObjectsNotActiveOrNull : PredicateComponent
{
    [SerializeField]
    private GameObject[] gameObjects;

    public override bool IsTrue()
    {
        if (gameObjects != null)
        {
            for (int i = 0; i < gameObjects.Length; i++)
            {
                // Destroyed or unset entries count as inactive, and a null or empty array yields
                // true.
                if (gameObjects[i] && gameObjects[i].activeInHierarchy)
                {
                    return false;
                }
            }
        }
        return true;
    }
}
