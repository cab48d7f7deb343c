/*
 * Loops an NPC through a serialized list of animations on the server, holding each for its
 * playForTime seconds and wrapping back to the first. The loop runs on the NetworkCoroutine
 * instance rather than on this component, so OnDestroy stops it explicitly.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

[System.Serializable]
public class NPCSimpleAnimation
{
    public NPCAnimation animation;
    /// <summary>
    /// Hold time in seconds, limited to this range in the editor.
    /// </summary>
    [Range(0.5f, 60f)]
    public float playForTime = 1f;
}

public class PlayerNPCSimpleAnimation : HawkNetworkSubBehaviour
{
    [SerializeField]
    private NPCSimpleAnimation[] animationSequence;

    PlayerNPCController controller;

    private Coroutine coroutine;
    #region Networking
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            if (animationSequence != null && animationSequence.Length > 0)
            {
                controller = GetComponent<PlayerNPCController>();
                coroutine = NetworkCoroutine.Instance.StartCoroutine(PlayAnimation());
            }
        }
    }
    #endregion

    void OnDestroy()
    {
        if (coroutine != null)
        {
            if (NetworkCoroutine.InstanceExists)
            {
                NetworkCoroutine.GetRawInstance().StopCoroutine(coroutine);
            }
        }
    }

    private IEnumerator PlayAnimation()
    {
        // playForTime starts at 0, so the first animation is applied on the first frame. Each
        // switch happens on the first frame at or after the deadline. For example, A for 2 s and B
        // for 1 s gives A, then B about 2 s later, then A again about 1 s after that.
        int currentIndex = -1;
        float time = Time.time;
        float playForTime = 0f;
        while (true)
        {
            yield return null;

            // Play next anim
            if (Time.time - time >= playForTime)
            {
                time = Time.time;

                currentIndex++;

                // Reset back to 0, if we reached the end
                if (currentIndex >= animationSequence.Length)
                {
                    currentIndex = 0;
                }

                NPCSimpleAnimation simpleAnim = animationSequence[currentIndex];
                playForTime = simpleAnim.playForTime;
                controller.SetAnimation(simpleAnim.animation, true, false);
            }
        }
    }
}
