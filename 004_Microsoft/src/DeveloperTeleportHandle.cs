/*
 * Gives an object a title and an order number, and fills an empty title with the name of the scene
 * the object lives in.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class DeveloperTeleportHandle : MonoBehaviour
{
    [SerializeField]
    private string title;

    [SerializeField]
    private int order;

    private void Awake()
    {
        CheckName();
    }

    private void OnValidate()
    {
        CheckName();
    }

    private void CheckName()
    {
        // Runs at load and on inspector edits; an object that is not in a valid scene keeps its
        // empty title.
        if (String.IsNullOrEmpty(title))
        {
            if (gameObject.scene.IsValid())
            {
                this.title = gameObject.scene.name;
            }
        }
    }

    public string GetTitle()
    {
        return title;
    }

    public int GetOrder()
    {
        return order;
    }
}
