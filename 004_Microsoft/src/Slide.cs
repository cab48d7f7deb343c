/*
 * Ragdolls any player whose body collider enters the linked trigger. The handler is subscribed in
 * Start, and a collider is matched to a player through a PlayerBody on it or a parent.
 */
using UnityEngine;

public class Slide : MonoBehaviour
{
    [SerializeField]
    private ColliderTriggerEvent colliderTrigger;

    void Start()
    {
        if (colliderTrigger != null)
        {
            colliderTrigger.onTriggerEnter.AddListener(OnSlideTriggerEnter);

        }
    }

    private void OnSlideTriggerEnter(ColliderTriggerEvent arg0, Collider collider)
    {
        PlayerBody body = collider.GetComponentElseParent<PlayerBody>(); 
        if (body)
        {
            var pc = body.GetPlayerCharacter();
            if (pc)
            {
                var ragdollController = pc.GetRagdollController();

                if (ragdollController)
                {
                    ragdollController.Ragdoll();
                }

            }
        }
    }
}
