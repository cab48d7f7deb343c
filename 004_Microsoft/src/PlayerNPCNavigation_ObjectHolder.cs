using UnityEngine;
using UnityEngine.Animations;

// A simple class that has a player NPC hold a target item
[DisallowMultipleComponent]
public class PlayerNPCNavigation_ObjectHolder : MonoBehaviour
{
    private NPCNavigationObject_PickupPlaced objectPickupPlaced;

    // Add an object to the player NPC's "hold"
    public void HoldItem(NPCNavigationObject_PickupPlaced objectPickupPlaced)
    {
        // Refuses a second item while one is held. Passing null falls through, and
        // GetOrAddComponent on it fails.
        if (this.objectPickupPlaced && objectPickupPlaced)
        {
            Debug.LogError("Already has item", gameObject);
            return;
        }

        // A ParentConstraint makes the object follow this transform without reparenting it.
        ParentConstraint parentConstraint = objectPickupPlaced.gameObject.GetOrAddComponent<ParentConstraint>();
        parentConstraint.constraintActive = true;
        var parentSource = new ConstraintSource
        {
            sourceTransform = transform,
            weight = 1.0f
        };
        parentConstraint.AddSource(parentSource);

        this.objectPickupPlaced = objectPickupPlaced;
    }

    // Removes an object from the player NPC's "hold"
    public void UnholdItem()
    {
        if (!objectPickupPlaced)
        {
            return;
        }

        ParentConstraint parentConstraint = objectPickupPlaced.GetComponent<ParentConstraint>();

        if (parentConstraint)
        {
            parentConstraint.constraintActive = false;
            // Removes source 0 on the assumption that HoldItem added the only source.
            parentConstraint.RemoveSource(0);
        }

        objectPickupPlaced = null;
    }

    public NPCNavigationObject_PickupPlaced GetPickupPlacedObject()
    {
        return objectPickupPlaced;
    }
}
