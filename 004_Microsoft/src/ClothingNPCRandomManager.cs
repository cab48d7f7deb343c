/*
 * Picks a random clothing asset for NPCs from an array set on a scene object. The static instance
 * is searched for again only when the active load scene changes and no live instance is cached;
 * with no instance or an empty array it returns null.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

public class ClothingNPCRandomManager : MonoBehaviour
{
    [SerializeField]
    private ClothingScriptableObject[] potentialRandomClothing;

    private static LoadScene? loadScene = null;
    private static ClothingNPCRandomManager instance = null;

    public static ClothingScriptableObject GetRandomClothingSO()
    {
        var active_scene = GameInstance.Instance.GetActiveLoadScene();

        if (loadScene == null || loadScene != active_scene)
        {
            if (!instance)
                instance = FindObjectOfType<ClothingNPCRandomManager>();

            loadScene = active_scene;
        }

        if (instance && instance.potentialRandomClothing != null && instance.potentialRandomClothing.Length > 0)
            return instance.potentialRandomClothing[UnityEngine.Random.Range(0, instance.potentialRandomClothing.Length)];

        return null;
    }
}
