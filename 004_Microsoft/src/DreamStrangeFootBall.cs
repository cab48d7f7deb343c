/*
 * Scales a football object by how close the target transform is to it. The ball grows as the
 * target approaches, but only while the target lies ahead of the ball along fromTransform's
 * forward direction; otherwise the last scale is kept. The reference maximum distance is fixed
 * once in Start from the target and from positions.
 */
using UnityEngine;

public class DreamStrangeFootBall : MonoBehaviour
{
    [SerializeField] private GameObject footBallInstance;
    [SerializeField] private Transform targetTransform;
    [SerializeField] private Transform fromTransform;
    [SerializeField] private float minScale = 1;
    [SerializeField] private float maxScale = 10;

    float maxDistance;

    private void Awake()
    {
        //Make sure to not have wups enabled for this object
        if (footBallInstance)
        {
            WorldDynamicObject dynamicObject = footBallInstance.GetComponent<WorldDynamicObject>();
            if (dynamicObject)
            {
                dynamicObject.MarkReplacement();
            }
        }
    }

    private void Start()
    {
        maxDistance = Vector3.Distance(targetTransform.position, fromTransform.position);
    }

    private void FixedUpdate()
    {
        if (footBallInstance)
        {
            Vector3 pos = footBallInstance.transform.position;

            Vector3 dirToPlayer = targetTransform.position - pos;
            if (Vector3.Dot(dirToPlayer, fromTransform.forward) > 0)
            {
                //In front!
                float distToPlayer = dirToPlayer.magnitude;
                // Example: with maxDistance 20, a distance of 5 gives a ratio of 1 - 0.25 = 0.75,
                // and with scales 1 to 10 that makes a uniform scale of 7.75.
                distToPlayer = Mathf.Clamp(distToPlayer, 1, maxDistance);
                float ratio = 1 - (distToPlayer / maxDistance);
                ratio = Mathf.Lerp(minScale, maxScale, ratio);
                footBallInstance.transform.localScale = new Vector3(ratio, ratio, ratio);
            }
        }
    }
}
