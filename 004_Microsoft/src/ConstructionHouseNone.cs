/*
 * Each time the object is enabled, grows the rubble from flat to full height over about one second
 * by scaling its y axis.
 */
using System.Collections;
using UnityEngine;

public class ConstructionHouseNone : MonoBehaviour
{
    [SerializeField]
    private Transform rubbleTransform;

    private void OnEnable()
    {
        StartCoroutine(RubbleGrow());
    }

    private IEnumerator RubbleGrow()
    {
        Vector3 start = new Vector3(1f, 0f, 1f);
        Vector3 end = new Vector3(1f, 1f, 1f);
        rubbleTransform.localScale = start;

        float time = Time.time;
        float currentTime = 0f;
        while (currentTime <= 1f)
        {
            yield return null;

            // Elapsed seconds over a one-second duration; the last frame may pass 1, and Lerp
            // clamps it to full scale.
            currentTime = (Time.time - time) / 1f;

            rubbleTransform.localScale = Vector3.Lerp(start, end, currentTime);
        }
    }
}
