/*
 * Keeps a physics body's rotation in step with an animated open or close motion, driven only by
 * the server. ServerSetOpen ignores calls made off the server or that repeat the current state.
 * Otherwise it queues the matching clip and starts UpdatePhysics. That coroutine copies the
 * animated target's rotation into the rigidbody every physics step.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

public class MuseumSteps : HawkNetworkBehaviour
{
    [SerializeField]
    private Animation animation;
    [SerializeField]
    private AnimationClip openClip;
    [SerializeField]
    private AnimationClip closeClip;
    [SerializeField]
    private Transform target;
    [SerializeField]
    private Rigidbody rigidbody;

    private bool bOpen;

    private Coroutine updatePhysicsCoroutine;

    public void ServerSetOpen(bool bOpen)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (this.bOpen == bOpen)
        {
            return;
        }

        this.bOpen = bOpen;

        if (animation && openClip && closeClip)
        {
            animation.PlayQueued(bOpen ? openClip.name : closeClip.name);
        }
        updatePhysicsCoroutine = StartCoroutine(UpdatePhysics());
    }

    /// <summary>
    /// Each fixed step copies target.rotation via MoveRotation. The loop ends only after the
    /// animation has been stopped for at least one second. For example, if the clip stops at t=5.0,
    /// the loop breaks on the first step with Time.time &gt;= 6.0.
    /// </summary>
    IEnumerator UpdatePhysics()
    {
        // Waits one frame before timing, so the clip queued in ServerSetOpen can be seen as
        // playing.
        yield return null;
        var forFixedUpdate = new WaitForFixedUpdate();
        var time = Time.time;
        while (true)
        {
            yield return forFixedUpdate;

            if(!animation.isPlaying)
            {
                if(Time.time - time >= 1.0f)
                {
                    break;
                }
            }
            else
            {
                time = Time.time;
            }
            rigidbody.MoveRotation(target.rotation);
        }
        updatePhysicsCoroutine = null;
    }
}
