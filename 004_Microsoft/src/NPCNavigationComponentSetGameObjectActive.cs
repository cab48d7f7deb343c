/*
 * Switches a configured set of GameObjects on or off when an NPC arrives at the node on the same
 * GameObject. Awake registers a reached-node callback on that required node, and each arrival
 * applies every data entry in array order.
 */
using UnityEngine;

// Simple component to control whether a gameobject is active or not
[RequireComponent(typeof(NPCNavigationNodeBase))]
public class NPCNavigationComponentSetGameObjectActive : MonoBehaviour
{
    [SerializeField]
    private NPCNavigationComponentSetGameObjectActiveData[] data;

    private NPCNavigationNodeBase nodeBase;

    private void Awake()
    {
        nodeBase = GetComponent<NPCNavigationNodeBase>();
        nodeBase.AddReachedNodeCallback(OnNPCReachedNode);
    }

    private void OnNPCReachedNode(NPCNavigationNodeBase nodeBase, PlayerNPCNavigation npcNav)
    {
        if (data == null)
        {
            return;
        }

        for (int i = 0; i < data.Length; i++)
        {
            NPCNavigationComponentSetGameObjectActiveData dataElement = data[i];
            // Entries run in array order, so if two entries name the same object, the later
            // entry's state is the one that sticks.
            dataElement.Apply();
        }
    }
}

[System.Serializable]
public class NPCNavigationComponentSetGameObjectActiveData
{
    [SerializeField]
    private GameObject gameObject;
    [SerializeField]
    private bool bActiveOnReached;

    public void Apply()
    {
        gameObject.SetActive(bActiveOnReached);
    }
}
