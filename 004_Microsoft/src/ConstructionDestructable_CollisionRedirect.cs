/*
 * Passes collisions from a child collider to the parent ConstructionDestructable, which it finds
 * on the first collision and then keeps.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionDestructable_CollisionRedirect : MonoBehaviour
{
    private ConstructionDestructable constructionDestructable;
    
    private void OnCollisionEnter(Collision collision)
    {
        if (!constructionDestructable)
        {
            constructionDestructable = GetComponentInParent<ConstructionDestructable>();
        }
        
        if (constructionDestructable)
        {
            constructionDestructable.HandleCollisionEnter(collision);
        }
    }
}
