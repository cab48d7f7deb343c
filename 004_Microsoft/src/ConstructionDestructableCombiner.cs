/*
 * Rebuilds the combined mesh whenever any ConstructionDestructable under combineTransform is
 * destructed or reset, including children that start inactive, so the combined geometry follows
 * which pieces are shown.
 */
using System.Collections.Generic;
using MeshCombineStudio;
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionDestructableCombiner : MonoBehaviour
{
    [SerializeField] private Transform combineTransform;
    [SerializeField] private MeshCombiner meshCombiner;

    /// <summary>
    /// A static scratch list shared by all instances; it is cleared before each fill, so its
    /// contents matter only during Start.
    /// </summary>
    private static List<ConstructionDestructable> Cache = new List<ConstructionDestructable>();

    private void Start()
    {
        if (combineTransform)
        {
            Cache.Clear();
            combineTransform.gameObject.GetComponentsInChildren<ConstructionDestructable>(true, Cache);
            for (int i = 0; i < Cache.Count; i++)
            {
                Cache[i].onReset += OnDestructableReset;
                Cache[i].onDestructed += OnDestructed;
            }
        }
        else
        {
            Debug.LogError("No combine transform assigned for " + gameObject.name);
        }
    }

    private void OnDestructableReset(ConstructionDestructable destructable)
    {
        if (meshCombiner)
        {
            meshCombiner.CombineAll();
        }
    }
    
    private void OnDestructed(ConstructionDestructable destructable)
    {
        if (meshCombiner)
        {
            meshCombiner.CombineAll();
        }
    }
}
