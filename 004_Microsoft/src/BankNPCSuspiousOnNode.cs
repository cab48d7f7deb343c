/*
 * When an NPC reaches the given navigation node, the server sets that NPC's spook meter to 0.7,
 * using the reason transform's position as the reason point.
 */
using UnityEngine;
using HawkNetworking;

public class BankNPCSuspiousOnNode : MonoBehaviour
{
    [SerializeField] private NPCNavigationNode node;
    [SerializeField] private Transform reasonTransform;

    private void Start()
    {
        node.AddReachedNodeCallback(OnReached);
    }

    private void OnReached(NPCNavigationNodeBase node, PlayerNPCNavigation npc)
    {
        // Only the server applies the change; NPCs without a detection component, or a missing
        // reason transform, are skipped.
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            if (npc)
            {
                var npcDetection = npc.GetComponentInChildren<PlayerNPCDetection>();
                if (npcDetection && reasonTransform)
                {
                    npcDetection.ServerSetSpookOMeter(0.7f, true, reasonTransform.position);
                }
            }
        }
    }
}
