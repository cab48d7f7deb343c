/*
 * Animates a squashed scoop once network start fires. It squashes scaleTransform flat and wide
 * over squashTime, holds it for aliveTime, then shrinks it to zero over vanishTime. Afterwards it
 * deactivates the object, and the server destroys the network object.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class IceCreamScoopSquashed : HawkNetworkBehaviour
{
    [SerializeField]
    private Transform scaleTransform;
    [SerializeField]
    private float squashTime = 1f;
    [SerializeField]
    private float aliveTime = 5f;
    [SerializeField]
    private float vanishTime = 1f;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        StartCoroutine(ScaleEnumerator());
    }

    private IEnumerator ScaleEnumerator()
    {
        if (!scaleTransform)
        {
            yield break;
        }
        Vector3 start = scaleTransform.transform.localScale;
        Vector3 end = start;
        // Height is set to an absolute 0.3, while width and depth grow by 1.5 times.
        end.y = 0.3f;
        end.x = start.x * 1.5f;
        end.z = start.z * 1.5f;
        float time = Time.time;
        float progress = 0f;
        while (progress <= 1f)
        {
            yield return null;
            progress = (Time.time - time) / squashTime;
            scaleTransform.transform.localScale = Vector3.Lerp(start, end, progress);
        }
        time = Time.time;
        while (Time.time - time <= aliveTime)
        {
            yield return null;
        }
        time = Time.time;
        progress = 0f;
        // The shrink starts from the actual current scale. Lerp clamps, so that scale equals the
        // squash end.
        start = scaleTransform.localScale;
        end = Vector3.zero;
        while (progress <= 1f)
        {
            yield return null;
            progress = (Time.time - time) / vanishTime;
            scaleTransform.localScale = Vector3.Lerp(start, end, progress);
        }
        // Every peer hides the object, and only the server schedules the network destroy half a
        // second later.
        gameObject.SetActive(false);
        if (networkObject.IsServer())
        {
            networkObject.Destroy(0.5f);
        }
    }
}
