/*
 * Pushes every rigidbody inside this trigger volume along the object's forward axis toward a set
 * speed. OnTriggerEnter and OnTriggerExit keep a count of colliders for each body, so a body with
 * several colliders joins on its first enter and leaves only when its last collider exits. The
 * UpdateStream coroutine runs while at least one body is tracked. It starts when the first body
 * arrives, and it ends either from OnTriggerExit or by itself once destroyed bodies have emptied
 * its list.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SewerWaterStreamShallow : MonoBehaviour
{
    [SerializeField]
    private float streamSpeed = 5.0f;
    [SerializeField]
    private float streamAcceleration = 5.0f;

    /// <summary>
    /// Iteration list for the coroutine; it holds the same set of bodies as the dictionary keys.
    /// </summary>
    private List<Rigidbody> rigidbodies = new List<Rigidbody>();
    /// <summary>
    /// Number of this body's colliders currently inside the trigger.
    /// </summary>
    private Dictionary<Rigidbody, int> rigidbodiesDic = new Dictionary<Rigidbody, int>();

    /// <summary>
    /// Handle of the running UpdateStream, null while no body is tracked, so OnTriggerExit knows
    /// whether there is anything to stop.
    /// </summary>
    private Coroutine coroutine = null;

    private void OnTriggerEnter(Collider other)
    {
        if (other.attachedRigidbody)
        {
            if (rigidbodiesDic.TryGetValue(other.attachedRigidbody, out int count))
            {
                rigidbodiesDic[other.attachedRigidbody] = ++count;
            }
            else
            {
                rigidbodiesDic[other.attachedRigidbody] = 1;
                rigidbodies.Add(other.attachedRigidbody);

                // Start Stream
                if (rigidbodiesDic.Count == 1)
                {
                    coroutine = StartCoroutine(UpdateStream());
                }
            }
        }
    }

    private IEnumerator UpdateStream()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        // Computed once per run, so rotating the object while bodies are inside has no effect
        // until the coroutine is started again.
        Vector3 forwardSpeed = transform.forward * streamSpeed;

        while (true)
        {
            yield return fixedUpdate;

            // Walks backwards so that RemoveAt(i) does not skip the entry that would shift into
            // slot i.
            for (int i = rigidbodies.Count - 1; i >= 0; --i)
            {
                Rigidbody cachedRigidbody = rigidbodies[i];

                // Destroyed or deactivated bodies are dropped here because they will never raise
                // OnTriggerExit; their dictionary entry is dropped too.
                if (!cachedRigidbody || !cachedRigidbody.gameObject.activeSelf)
                {
                    rigidbodiesDic.Remove(cachedRigidbody);
                    rigidbodies.RemoveAt(i);
                    continue;
                }

                // The acceleration scales with the gap to the target velocity. With streamSpeed 5
                // and streamAcceleration 5, a body at rest gets 25 m/s² forward, and a body
                // already moving at 5 along forward gets none, so bodies settle at the stream
                // speed.
                cachedRigidbody.AddForce((forwardSpeed - cachedRigidbody.velocity) * streamAcceleration, ForceMode.Acceleration);
            }

            // Stop Stream
            if (rigidbodiesDic.Count == 0)
            {
                coroutine = null;
                yield break;
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.attachedRigidbody && rigidbodiesDic.TryGetValue(other.attachedRigidbody, out int count))
        {
            // The decrement only changes the local copy; the else branch writes it back when
            // colliders of this body are still inside.
            if (--count <= 0)
            {
                rigidbodiesDic.Remove(other.attachedRigidbody);
                rigidbodies.Remove(other.attachedRigidbody);

                // Stop Stream
                if (rigidbodiesDic.Count == 0 && coroutine != null)
                {
                    StopCoroutine(coroutine);
                    coroutine = null;
                }
            }
            else
            {
                rigidbodiesDic[other.attachedRigidbody] = count;
            }
        }

    }
}
