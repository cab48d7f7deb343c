/*
 * Applies the serialized animation once at Start through the sibling PlayerNPCController, with
 * both flags false.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerNPCSetAnimation : MonoBehaviour
{
    [SerializeField]
    private NPCAnimation animation;

    private void Start()
    {
        PlayerNPCController controller = GetComponent<PlayerNPCController>();
        controller.SetAnimation(animation, false, false);
    }
}
